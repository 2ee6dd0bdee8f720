/*
 * Runs the program in a fresh folder holding the Test.on and log.on marker files and a Config.txt,
 * sending to the EET service fixture. It checks that the output file holds a FIK, and that
 * Test.txt and log.txt record each step while masking the certificate password.
 */
using System.IO;
using System.Text;
using Xunit;

namespace JALNEVO.Tests
{
    [Collection("EET")]
    public class TraceTests
    {
        private readonly EetService _eet;

        public TraceTests(EetService eet)
        {
            _eet = eet;
        }

        [Fact]
        public void TestOnAndLogOnTraceTheSend()
        {
            string folder = Jalnevo.NewFolder();
            File.WriteAllText(Path.Combine(folder, "Test.on"), "");
            File.WriteAllText(Path.Combine(folder, "log.on"), "");
            // COLOR is an unrecognised key, which should produce the "Neznámý parametr." trace
            // line.
            File.WriteAllText(Path.Combine(folder, "Config.txt"), "CERTPWD=" + Jalnevo.CertPassword + "\nCOLOR=blue\n");
            // Passes "wrong" as the password, yet a FIK is still expected, so the Config.txt
            // password must take effect.
            Jalnevo.Run(folder, "-", Jalnevo.Cert, "wrong", Jalnevo.Input(folder), "out.xml", _eet.Url());
            Assert.Matches(Jalnevo.Fik, Jalnevo.Read(folder, "out.xml"));

            // The trace holds Czech text, so it is read as code page 1250.
            string trace = File.ReadAllText(Path.Combine(folder, "Test.txt"), Encoding.GetEncoding(1250));
            Assert.Matches(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d\.\d{3} Načteni Config.txt\r\n", trace);
            Assert.Contains(" Config.txt: CERTPWD=***\r\n", trace);
            Assert.Contains(" Nastavení hesla k certifikátu na ***\r\n", trace);
            Assert.Contains(" Config.txt: COLOR=blue\r\n", trace);
            Assert.Contains(" Neznámý parametr. \r\n", trace);
            Assert.Contains(" Odesláno.\r\n", trace);
            Assert.Contains(" Uložení odpovědi.\r\n", trace);
            // The real password must appear only as ***.
            Assert.DoesNotContain("CERTPWD=" + Jalnevo.CertPassword, trace);

            string log = Jalnevo.Read(folder, "log.txt");
            Assert.Contains("EET: WebRequest factory.", log);
            Assert.Contains("Creating request for " + _eet.Url() + ".", log);
        }
    }
}
