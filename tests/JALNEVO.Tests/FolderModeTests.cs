using System.Diagnostics;
using System.IO;
using Xunit;

namespace JALNEVO.Tests
{
    [Collection("EET")]
    public class FolderModeTests
    {
        private readonly EetService _eet;

        public FolderModeTests(EetService eet)
        {
            _eet = eet;
        }

        /// <summary>Runs folder mode until the output files exist, then removes auto.mat.</summary>
        private static void RunFolders(string folder, string url, params string[] names)
        {
            File.WriteAllText(Path.Combine(folder, "auto.mat"), "");
            using (Process process = Jalnevo.Start(folder, "-", Jalnevo.Cert, Jalnevo.CertPassword, "in", "out", url, "copy"))
            {
                foreach (string name in names)
                    Jalnevo.WaitFor(() => File.Exists(Path.Combine(folder, "out", name)));
                File.Delete(Path.Combine(folder, "auto.mat"));
                Jalnevo.Finish(process);
            }
        }

        [Fact]
        public void EachInputIsSentAnsweredAndDeleted()
        {
            string folder = Jalnevo.NewFolder();
            string input = Path.Combine(folder, "in");
            Directory.CreateDirectory(input);
            Jalnevo.Input(input, "a.xml");
            Jalnevo.Input(input, "b.xml");
            Jalnevo.Input(input, "c.xml");
            RunFolders(folder, _eet.Url(), "a.xml", "b.xml", "c.xml");
            foreach (string name in new[] { "a.xml", "b.xml", "c.xml" })
            {
                Assert.Matches(Jalnevo.Fik, Jalnevo.Read(Path.Combine(folder, "out"), name));
                Assert.Contains("<wsse:Security", Jalnevo.Read(Path.Combine(folder, "copy"), name));
            }
            Assert.Empty(Directory.GetFiles(input));
        }

        [Fact]
        public void FailedInputStaysWithErrorInItsOutput()
        {
            string folder = Jalnevo.NewFolder();
            string input = Path.Combine(folder, "in");
            Directory.CreateDirectory(input);
            Jalnevo.Input(input, "a.xml");
            RunFolders(folder, "https://localhost:" + Jalnevo.FreePort() + "/", "a.xml");
            Assert.Matches("<Zprava Id=\"1\">.+</Zprava>[^*]*<pkp>[^*]+</pkp>", Jalnevo.Read(Path.Combine(folder, "out"), "a.xml"));
            Assert.True(File.Exists(Path.Combine(input, "a.xml")));
        }
    }
}
