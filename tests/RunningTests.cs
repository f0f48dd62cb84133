using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Welberen.Tests
{
    // MelveRo.exe run as a process, under the display that the test command
    // gives it, with a copy of stubs/ as its root.
    public class RunningTests
    {
        private static Process Started(Place place, string arguments = "", string exe = null)
        {
            Process tray = place.Start(arguments, exe);
            Assert.True(place.Answers());
            return tray;
        }

        [Fact]
        public void StartRunsTheServerWithTheRootsSettings()
        {
            using (Place place = new Place())
            {
                File.WriteAllText(Path.Combine(place.Root, ".env"), "ACCOUNTS=true\n");
                Started(place);
                Assert.Contains("\"accountsEnabled\":true", Place.Get(place.RootUrl + "api/account/me"));
                string environment = File.ReadAllText("/proc/" + place.ServerPids()[0] + "/environ");
                Assert.Contains("\0NODE_ENV=production\0", "\0" + environment);
                string status = place.Run("--status");
                Assert.Contains("server: running on port " + place.Port + "\n", status);
                Assert.Contains("web app: served\n", status);
            }
        }

        [Fact]
        public void OutsideIsReachableOnlyWhereThePublicAddressAnswers()
        {
            using (Place place = new Place())
            {
                File.WriteAllText(Path.Combine(place.Root, ".env"), "REMOTE_URL=" + place.RootUrl + "\n");
                Started(place);
                Assert.Contains("outside: reachable at " + place.RootUrl + "\n", place.Run("--status"));
            }
            using (Place place = new Place())
            {
                string nowhere = "http://127.0.0.1:" + Place.FreePort() + "/";
                File.WriteAllText(Path.Combine(place.Root, ".env"), "REMOTE_URL=" + nowhere + "\n");
                Started(place);
                Assert.Contains("outside: NOT reachable at " + nowhere + "\n", place.Run("--status"));
            }
        }

        [Fact]
        public void WelcomeOpensTheBrowserOnceOnlyWhereTheMachineHasNotJoined()
        {
            using (Place place = new Place())
            {
                Started(place);
                Assert.True(Place.Until(delegate { return place.Browsed().Length > 0; }));
                Thread.Sleep(5000);
                Assert.Equal(new[] { place.RootUrl }, place.Browsed());
            }
            using (Place place = new Place())
            {
                place.Join();
                Started(place);
                Thread.Sleep(5000);
                Assert.Empty(place.Browsed());
            }
        }

        [Fact]
        public void AServerThatIsKilledIsStartedAgain()
        {
            using (Place place = new Place())
            {
                Started(place);
                int first = place.ServerPids()[0];
                Process.GetProcessById(first).Kill();
                Assert.True(Place.Until(delegate
                {
                    // One reading of /proc, so the list cannot change between the two checks.
                    List<int> pids = place.ServerPids();
                    return pids.Count == 1 && pids[0] != first &&
                        Place.Get(place.RootUrl + "api/health") != null;
                }));
            }
        }

        [Fact]
        public void NoServerStartsNoServer()
        {
            using (Place place = new Place())
            {
                Process tray = place.Start("--no-server");
                Thread.Sleep(5000);
                Assert.False(tray.HasExited);
                Assert.Empty(place.ServerPids());
            }
        }

        [Fact]
        public void APackagedInstallThatHasJoinedStartsTheTunnel()
        {
            using (Place place = new Place())
            {
                place.Join();
                string install = place.Packaged();
                Started(place, "", Path.Combine(install, "MelveRo.exe"));
                Assert.True(Place.Until(delegate { return Place.Pids(Path.Combine(install, "tunnel.ps1")).Count == 1; }));
            }
        }
    }
}
