/*
 * Runs JALNEVO with no arguments or with setups that must fail, and checks what it writes: the
 * info file Výstup.xml, or a Zprava Id="1" message in the output file. The messages cover a closed
 * port, a folder given as input, a silent server and a wrong certificate password. No EET service
 * is needed, so the class is outside the EET collection, and unreachable URLs use free ports or
 * port 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace JALNEVO.Tests
{
    public class InfoAndErrorTests
    {
        [Fact]
        public void NoArgumentsWritesInfoWithVersion()
        {
            string folder = Jalnevo.NewFolder();
            Jalnevo.Run(folder);
            string info = File.ReadAllText(Path.Combine(folder, "Výstup.xml"));
            Assert.Contains("<Verze>JALNEVO 9.00 (c) 2016-", info);
            Assert.Contains("<PKPplain>", info);
        }

        [Fact]
        public void UnwritableVystupEndsTheRun()
        {
            string folder = Jalnevo.NewFolder();
            // A folder named Výstup.xml keeps the info file from being written; the program must
            // still end, with exit code 0.
            Directory.CreateDirectory(Path.Combine(folder, "Výstup.xml"));
            using (Process process = Jalnevo.Start(folder))
            {
                Jalnevo.Finish(process);
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void ClosedPortWritesCommunicationErrorWithCodes()
        {
            string folder = Jalnevo.NewFolder();
            Jalnevo.Run(folder, "-", Jalnevo.Cert, Jalnevo.CertPassword, Jalnevo.Sample, "out.xml", "https://localhost:" + Jalnevo.FreePort() + "/");
            string answer = File.ReadAllText(Path.Combine(folder, "out.xml"));
            Assert.Contains("<Zprava Id=\"1\">Communication Error: ", answer);
            // The bkp is five groups of 8 hex digits, 40 in all, the size of a SHA-1 hash in
            // base16.
            Assert.Matches("<bkp>[0-9a-f]{8}(-[0-9a-f]{8}){4}</bkp>", answer);
            // 342 characters plus "==" make 344 base64 characters, which decode to 256 bytes, the
            // size of a 2048-bit RSA signature.
            Assert.Matches("<pkp>[A-Za-z0-9+/]{342}==</pkp>", answer);
        }

        [Fact]
        public void FolderAsInputInSingleFileModeIsRefused()
        {
            string folder = Jalnevo.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "in"));
            Jalnevo.Run(folder, "-", Jalnevo.Cert, Jalnevo.CertPassword, "in", "out.xml", "https://localhost:1/");
            Assert.Contains("<Zprava Id=\"1\">Chyba v parametrech soubor/cesta</Zprava>", Jalnevo.Read(folder, "Výstup.xml"));
            Assert.False(File.Exists(Path.Combine(folder, "out.xml")));
        }

        [Fact]
        public void SilentServiceGivesTimeOut()
        {
            string folder = Jalnevo.NewFolder();
            // Port 0 lets the system choose. The listener takes TCP connections but never answers,
            // so only the time-out can end the request.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                File.WriteAllText(Path.Combine(folder, "Config.txt"), "TIMEOUT=1000\n");
                Jalnevo.Run(folder, "-", Jalnevo.Cert, Jalnevo.CertPassword, Jalnevo.Sample, "out.xml", "https://localhost:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
            }
            finally
            {
                silent.Stop();
            }
            Assert.Contains("<Zprava Id=\"1\">TimeOut</Zprava>", Jalnevo.Read(folder, "out.xml"));
        }

        [Fact]
        public void WrongCertificatePasswordWritesItsMessage()
        {
            // The expected text comes from the same certificate load with the wrong password, so
            // the assertion follows the runtime's wording rather than a fixed string.
            string expected = Assert.ThrowsAny<Exception>(() => new X509Certificate2(Jalnevo.Cert, "wrong", X509KeyStorageFlags.Exportable)).Message;
            string folder = Jalnevo.NewFolder();
            Jalnevo.Run(folder, "-", Jalnevo.Cert, "wrong", Jalnevo.Sample, "out.xml", "https://localhost:1/");
            Assert.Contains("<Zprava Id=\"1\">" + expected + "</Zprava>", Jalnevo.Read(folder, "out.xml"));
        }
    }
}
