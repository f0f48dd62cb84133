using System.IO;
using Xunit;

namespace Welberen.Tests
{
    // The switches that print a report and end: --paths, --status, --startup.
    public class ReportTests
    {
        [Fact]
        public void PathsNameTheRepoLayoutAndThePackagedOne()
        {
            using (Place place = new Place())
            {
                string repo = place.Run("--paths");
                Assert.Contains("layout: repo", repo);
                Assert.Contains("root: " + place.Root + "\n", repo);
                Assert.Contains("server: " + Path.Combine(place.Root, "packages", "server", "dist", "main.js") + "\n", repo);
                Assert.Contains("node: node\n", repo);
                Assert.Contains("working dir: " + Path.Combine(place.Root, "packages", "server") + "\n", repo);
                Assert.Contains("tunnel: " + Path.Combine(place.Root, "ops", "installer", "tunnel.ps1") + "\n", repo);
                Assert.Contains("joined: no", repo);
                Assert.Contains("url: " + place.RootUrl, repo);

                place.Join();
                string install = place.Packaged();
                string packaged = place.Run("--paths", Path.Combine(install, "MelveRo.exe"));
                Assert.Contains("layout: installed", packaged);
                Assert.Contains("server: " + Path.Combine(install, "server", "main.js") + "\n", packaged);
                Assert.Contains("node: " + Path.Combine(install, "node.exe") + "\n", packaged);
                Assert.Contains("tunnel: " + Path.Combine(install, "tunnel.ps1") + "\n", packaged);
                Assert.Contains("joined: yes", packaged);
            }
        }

        [Fact]
        public void StatusWithNothingListening()
        {
            using (Place place = new Place())
            {
                Assert.Equal("server: not answering\nweb app: not served\n" +
                    "outside: no public address configured\nstartup: off\n", place.Run("--status"));
            }
        }

        // Mono keeps the registry under HOME, which is the place's own, where the
        // Run key does not exist yet.
        [Fact]
        public void StartupSwitchesOnAndOff()
        {
            using (Place place = new Place())
            {
                Assert.Equal("startup: off\n", place.Run("--startup"));
                Assert.Equal("startup: on\n", place.Run("--startup on"));
                Assert.Equal("startup: on\n", place.Run("--startup status"));
                Assert.EndsWith("startup: on\n", place.Run("--status"));
                Assert.Equal("startup: off\n", place.Run("--startup OFF"));
                Assert.Equal("startup: expected on, off or status\n", place.Run("--startup maybe"));
            }
        }
    }
}
