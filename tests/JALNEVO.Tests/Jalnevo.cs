using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace JALNEVO.Tests
{
    /// <summary>
    /// Runs the built JALNEVO.exe under Mono, as users run it, in a working folder of the test's own.
    /// </summary>
    internal static class Jalnevo
    {
        public static readonly string Root = FindRoot();
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JALNEVO.exe");
        public static readonly string Cert = Path.Combine(Root, "certs", "client.p12");
        public static readonly string Sample = Path.Combine(Root, "example", "vstup.xml");
        public const string CertPassword = "eet";
        public const string Plain = "CZ00000019|273|/5546/RO24|0/6460/ZQ42|2016-09-19T19:06:37+01:00|34113.00";
        public const string Fik = "<eet:Potvrzeni fik=\"[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}-[0-9a-f]{2}\"/>";

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up through parent folders. TrimEnd keeps a trailing slash from making
            // GetDirectoryName return the same folder. The tests must run from inside the
            // repository tree.
            while (!File.Exists(Path.Combine(dir, "JALNEVO.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "jalnevo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Process Start(string folder, params string[] args)
        {
            // Each argument is wrapped in double quotes so paths with spaces stay one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            info.WorkingDirectory = folder;
            info.UseShellExecute = false;
            // MONO_IOMAP=all makes Mono match file names without regard to case and accept
            // backslashes in paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        public static void Run(string folder, params string[] args)
        {
            using (Process process = Start(folder, args))
                Finish(process);
        }

        public static void Finish(Process process)
        {
            // After a minute the process is killed so it can't linger, and then the test fails.
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                Assert.Fail("JALNEVO.exe did not end");
            }
        }

        public static string Read(string folder, string name)
        {
            return File.ReadAllText(Path.Combine(folder, name));
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 600 times every 100 ms, about a minute, then asserts on a last check of
            // the condition.
            for (int i = 0; i < 600 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>The sample input with the sale date of Plain filled in.</summary>
        public static string Input(string folder, string name = "in.xml", string saleDate = "2016-09-19T19:06:37+01:00")
        {
            string path = Path.Combine(folder, name);
            // Replaces the sample's empty dat_trzby attribute; a sample without that exact text is
            // copied unchanged.
            File.WriteAllText(path, File.ReadAllText(Sample).Replace("dat_trzby=\"\"", "dat_trzby=\"" + saleDate + "\""));
            return path;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The port is free again once the listener stops, but another process could take it
            // before the caller uses it.
            listener.Stop();
            return port;
        }

        public static void WaitForPort(int port)
        {
            // Tries for about 30 seconds: 300 attempts, 100 ms apart.
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            Assert.Fail("nothing listens on port " + port);
        }
    }

    /// <summary>The EET service stand-in, started once for the run.</summary>
    public sealed class EetService : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// The field initializer runs before the constructor body, so Port is known when the
        /// command line is built.
        /// </summary>
        public readonly int Port = Jalnevo.FreePort();

        public EetService()
        {
            string dll = Path.Combine(Jalnevo.Root, "stubs", "EetService", "bin", "Debug", "net10.0", "EetService.dll");
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + Port + " \"" + Path.Combine(Jalnevo.Root, "certs", "server.pfx") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            _process = Process.Start(info);
            // Output is redirected and drained with an empty handler, so the child doesn't block
            // on a full pipe.
            _process.OutputDataReceived += (sender, e) => { };
            _process.BeginOutputReadLine();
            Jalnevo.WaitForPort(Port);
        }

        public string Url(string host = "localhost")
        {
            return "https://" + host + ":" + Port + "/eet/services/EETServiceSOAP/v3";
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }

    [CollectionDefinition("EET")]
    public class EetCollection : ICollectionFixture<EetService>
    {
    }
}
