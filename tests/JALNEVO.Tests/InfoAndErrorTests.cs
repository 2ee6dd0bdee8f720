using System.IO;
using System.Net;
using System.Net.Sockets;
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
        public void ClosedPortWritesCommunicationErrorWithCodes()
        {
            string folder = Jalnevo.NewFolder();
            Jalnevo.Run(folder, "-", Jalnevo.Cert, Jalnevo.CertPassword, Jalnevo.Sample, "out.xml", "https://localhost:" + Jalnevo.FreePort() + "/");
            string answer = File.ReadAllText(Path.Combine(folder, "out.xml"));
            Assert.Contains("<Zprava Id=\"1\">Communication Error: ", answer);
            Assert.Matches("<bkp>[0-9a-f]{8}(-[0-9a-f]{8}){4}</bkp>", answer);
            Assert.Matches("<pkp>[A-Za-z0-9+/]{342}==</pkp>", answer);
        }
    }
}
