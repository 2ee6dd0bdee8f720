using System.Diagnostics;
using System.IO;
using Xunit;

namespace JALNEVO.Tests
{
    [Collection("EET")]
    public class ProxyTests
    {
        private readonly EetService _eet;

        public ProxyTests(EetService eet)
        {
            _eet = eet;
        }

        private string SendThroughProxy(int port, string password)
        {
            string folder = Jalnevo.NewFolder();
            // JALNEVO reads the proxy user, password and URL from Config.txt in its working
            // folder.
            File.WriteAllText(Path.Combine(folder, "Config.txt"), "PROXYUSER=user\nPROXYPWD=" + password + "\nPROXYURL=http://127.0.0.1:" + port + "\n");
            Jalnevo.Run(folder, "-", Jalnevo.Cert, Jalnevo.CertPassword, Jalnevo.Input(folder), "out.xml", _eet.Url("eet.test"));
            return Jalnevo.Read(folder, "out.xml");
        }

        [Fact]
        public void SendsThroughProxyWithCredentials()
        {
            string folder = Jalnevo.NewFolder();
            int port = Jalnevo.FreePort();
            string log = Path.Combine(folder, "tinyproxy.log");
            // LogLevel Connect logs the CONNECT lines checked below; BasicAuth sets the only
            // accepted credentials.
            File.WriteAllText(Path.Combine(folder, "tinyproxy.conf"), "Port " + port + "\nListen 127.0.0.1\nTimeout 30\nLogFile \"" + log + "\"\nLogLevel Connect\nBasicAuth user secret\nAllow 127.0.0.1\n");
            // -d keeps tinyproxy in the foreground, so the started process is the proxy itself and
            // Kill ends it.
            ProcessStartInfo info = new ProcessStartInfo("tinyproxy", "-d -c \"" + Path.Combine(folder, "tinyproxy.conf") + "\"");
            info.UseShellExecute = false;
            using (Process proxy = Process.Start(info))
            {
                try
                {
                    Jalnevo.WaitForPort(port);
                    Assert.Matches(Jalnevo.Fik, SendThroughProxy(port, "secret"));
                    Assert.Contains("CONNECT eet.test:" + _eet.Port, File.ReadAllText(log));
                    Assert.Contains("<Zprava Id=\"1\">Communication Error: ", SendThroughProxy(port, "wrong"));
                }
                finally
                {
                    proxy.Kill();
                }
            }
        }
    }
}
