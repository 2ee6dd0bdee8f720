using System.Diagnostics;
using System.IO;
using Xunit;

namespace JALNEVO.Tests
{
    /// <summary>
    /// Putting the class in the EET collection gives it the one shared EetService, and xUnit runs
    /// the tests of a collection one at a time.
    /// </summary>
    [Collection("EET")]
    public class FolderModeTests
    {
        private readonly EetService _eet;

        public FolderModeTests(EetService eet)
        {
            _eet = eet;
        }

        /// <summary>Runs folder mode on the inputs until their output files exist, then removes auto.mat.</summary>
        private static string RunFolders(string url, params string[] names)
        {
            string folder = Jalnevo.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "in"));
            foreach (string name in names)
                Jalnevo.Input(Path.Combine(folder, "in"), name);
            File.WriteAllText(Path.Combine(folder, "auto.mat"), "");
            using (Process process = Jalnevo.Start(folder, "-", Jalnevo.Cert, Jalnevo.CertPassword, "in", "out", url, "copy"))
            {
                foreach (string name in names)
                    Jalnevo.WaitFor(() => File.Exists(Path.Combine(folder, "out", name)));
                File.Delete(Path.Combine(folder, "auto.mat"));
                Jalnevo.Finish(process);
            }
            return folder;
        }

        [Fact]
        public void EachInputIsSentAnsweredAndDeleted()
        {
            string folder = RunFolders(_eet.Url(), "a.xml", "b.xml", "c.xml");
            foreach (string name in new[] { "a.xml", "b.xml", "c.xml" })
            {
                Assert.Matches(Jalnevo.Fik, Jalnevo.Read(Path.Combine(folder, "out"), name));
                Assert.Contains("<wsse:Security", Jalnevo.Read(Path.Combine(folder, "copy"), name));
            }
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "in")));
        }

        [Fact]
        public void FailedInputStaysWithErrorInItsOutput()
        {
            // The free port has nothing listening on it, so sending fails.
            string folder = RunFolders("https://localhost:" + Jalnevo.FreePort() + "/", "a.xml");
            // [^*] also matches line breaks, so the pattern spans lines: the error text sits in
            // Zprava Id="1", and a pkp value follows later in the same output.
            Assert.Matches("<Zprava Id=\"1\">.+</Zprava>[^*]*<pkp>[^*]+</pkp>", Jalnevo.Read(Path.Combine(folder, "out"), "a.xml"));
            // A failed input is left in place rather than deleted.
            Assert.True(File.Exists(Path.Combine(folder, "in", "a.xml")));
        }
    }
}
