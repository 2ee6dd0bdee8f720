using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace JALNEVO.Tests
{
    [Collection("EET")]
    public class SendTests
    {
        private readonly EetService _eet;

        public SendTests(EetService eet)
        {
            _eet = eet;
        }

        private static string Attribute(string xml, string name)
        {
            // Gives the first match's value, or an empty string when the attribute isn't there.
            return Regex.Match(xml, name + "=\"([^\"]*)\"").Groups[1].Value;
        }

        [Fact]
        public void PlainTextFromCommandLineIsSentAndCopied()
        {
            string folder = Jalnevo.NewFolder();
            Jalnevo.Run(folder, Jalnevo.Plain, Jalnevo.Cert, Jalnevo.CertPassword, Jalnevo.Input(folder), "out.xml", _eet.Url(), "copy.xml");
            string answer = Jalnevo.Read(folder, "out.xml");
            string copy = Jalnevo.Read(folder, "copy.xml");
            Assert.Matches(Jalnevo.Fik, answer);
            // The answer's Hlavicka echoes the message's uuid_zpravy, so both must carry the same
            // value.
            Assert.Equal(Attribute(answer, "uuid_zpravy"), Attribute(copy, "uuid_zpravy"));
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d[+-]\d\d:\d\d$", Attribute(copy, "dat_odesl"));
            // The bkp the service echoed must be the one written in the copy.
            Assert.Contains("<bkp digest=\"SHA1\" encoding=\"base16\">" + Attribute(answer, "bkp") + "</bkp>", copy);
            Assert.Matches("encoding=\"base64\">[A-Za-z0-9+/]{342}==</pkp>", copy);
            Assert.Contains("<wsse:BinarySecurityToken", copy);
        }

        [Fact]
        public void PlainTextFromDataWithSaleDateNormalised()
        {
            string folder = Jalnevo.NewFolder();
            Jalnevo.Run(folder, "-", Jalnevo.Cert, Jalnevo.CertPassword, Jalnevo.Input(folder, saleDate: "2016-09-19T19:06:37"), "out.xml", _eet.Url(), "copy.xml");
            Assert.Matches(Jalnevo.Fik, Jalnevo.Read(folder, "out.xml"));
            string normalised = new DateTime(2016, 9, 19, 19, 6, 37).ToString("yyyy-MM-ddTHH:mm:sszzz");
            Assert.Equal(normalised, Attribute(Jalnevo.Read(folder, "copy.xml"), "dat_trzby"));
        }

        [Fact]
        public void PlainTextThatCantBeReadIsNotSent()
        {
            string folder = Jalnevo.NewFolder();
            // Drops every line containing "<Data ", so the input has no Data element.
            File.WriteAllLines(Path.Combine(folder, "noData.xml"), File.ReadAllLines(Jalnevo.Sample).Where(line => !line.Contains("<Data ")));
            Jalnevo.Run(folder, "-", Jalnevo.Cert, Jalnevo.CertPassword, "noData.xml", "noData.out.xml", _eet.Url(), "noData.copy.xml");
            // Month 13 can't be converted, so building the plain text fails.
            Jalnevo.Run(folder, "-", Jalnevo.Cert, Jalnevo.CertPassword, Jalnevo.Input(folder, saleDate: "19.13.2016"), "badDate.out.xml", _eet.Url(), "badDate.copy.xml");
            Assert.Contains("<Zprava Id=\"1\">Ve vstupnim souboru chybi element Data.</Zprava>", Jalnevo.Read(folder, "noData.out.xml"));
            Assert.Contains("<Zprava Id=\"1\">Conversion from string \"19.13.2016\"", Jalnevo.Read(folder, "badDate.out.xml"));
            Assert.False(File.Exists(Path.Combine(folder, "noData.copy.xml")));
            Assert.False(File.Exists(Path.Combine(folder, "badDate.copy.xml")));
        }

        [Fact]
        public void ConfigOverridesArguments()
        {
            string folder = Jalnevo.NewFolder();
            string input = Jalnevo.Input(folder);
            File.WriteAllText(Path.Combine(folder, "Config.txt"), "URL=" + _eet.Url() + "\nIN=" + input + "\nOUT=out.xml\nCERTPWD=" + Jalnevo.CertPassword + "\n");
            // Every argument here is wrong; the run only succeeds if Config.txt supplies the URL,
            // input, output and password.
            Jalnevo.Run(folder, "-", Jalnevo.Cert, "wrong", "missing.xml", "wrong.xml", "https://localhost:" + Jalnevo.FreePort() + "/");
            Assert.Matches(Jalnevo.Fik, Jalnevo.Read(folder, "out.xml"));
            Assert.False(File.Exists(Path.Combine(folder, "wrong.xml")));
        }
    }
}
