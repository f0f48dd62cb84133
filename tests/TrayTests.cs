using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Welberen.Tests
{
    // A Tray in this process, on a thread of its own with a message loop as
    // Program gives it, used through its menu.
    public class TrayTests
    {
        // The Tray reads PORT once, so every Tray in this process has one port.
        private static readonly int Port;

        // Mono's WindowsFormsSynchronizationContext sends to the thread that made
        // the first one, so every Tray here lives on that one thread.
        private static readonly SynchronizationContext ui;
        private static readonly AutoResetEvent loopEnded = new AutoResetEvent(false);

        static TrayTests()
        {
            Port = Place.FreePort();
            Environment.SetEnvironmentVariable("PORT", Port.ToString());
            ManualResetEvent ready = new ManualResetEvent(false);
            SynchronizationContext context = null;
            Thread thread = new Thread(delegate()
            {
                context = new WindowsFormsSynchronizationContext();
                ready.Set();

                // Each Tray's Quit ends the loop, and the next Tray needs it again.
                // A loop that has ended leaves a plain context behind, so the
                // context is put back first, as Program has it before its loop.
                while (true)
                {
                    SynchronizationContext.SetSynchronizationContext(context);
                    Application.Run();
                    loopEnded.Set();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            ui = context;
        }

        private static T OnUi<T>(Func<T> action)
        {
            T result = default(T);
            ui.Send(delegate { result = action(); }, null);
            return result;
        }

        private sealed class LiveTray : IDisposable
        {
            internal readonly Tray Tray;
            private bool quit;

            // The Tray takes the working directory as its root, as MelveRo.exe
            // does when it is not beside one.
            internal LiveTray(Place place, bool startServer)
            {
                Environment.SetEnvironmentVariable("PATH", place.SearchPath);
                string before = Environment.CurrentDirectory;
                Environment.CurrentDirectory = place.Root;
                Tray = OnUi(delegate { return new Tray(startServer); });
                Environment.CurrentDirectory = before;
            }

            internal T Field<T>(string name)
            {
                return (T)typeof(Tray).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Tray);
            }

            internal string Line(string name)
            {
                return OnUi(delegate { return Field<ToolStripItem>(name).Text; });
            }

            internal void Click(string text)
            {
                OnUi(delegate
                {
                    foreach (ToolStripItem item in Field<ContextMenuStrip>("menu").Items)
                    {
                        if (item.Text == text)
                        {
                            item.PerformClick();
                        }
                    }
                    return 0;
                });
            }

            // As Ctrl+C's handler does, from a thread that is not the Tray's; then
            // as Program does once the loop has ended.
            internal bool Quit()
            {
                quit = true;
                Tray.RequestQuit();
                bool ended = loopEnded.WaitOne(15000);
                OnUi(delegate { Tray.Dispose(); return 0; });
                return ended;
            }

            public void Dispose()
            {
                if (!quit)
                {
                    Quit();
                }
            }
        }

        [Fact]
        public void CopyAddressCopiesThePublicAddressElseThisComputers()
        {
            using (Place place = new Place(Port))
            {
                place.Server("ACCOUNTS=true");
                using (LiveTray tray = new LiveTray(place, false))
                {
                    tray.Click("Copy address");
                    Assert.Equal(place.RootUrl, OnUi(delegate { return Clipboard.GetText(); }));
                }
            }
            using (Place place = new Place(Port))
            {
                string remote = "http://localhost:" + Port + "/";
                place.Server("ACCOUNTS=true", "REMOTE_URL=" + remote);
                using (LiveTray tray = new LiveTray(place, false))
                {
                    Assert.True(Place.Until(delegate { return tray.Line("relayItem") == "Reachable from anywhere: localhost"; }));
                    tray.Click("Copy address");
                    Assert.Equal(remote, OnUi(delegate { return Clipboard.GetText(); }));
                }
            }
        }

        [Fact]
        public void OpenAndSettingsGoToTheLanAddressWhenLanAccessIsOn()
        {
            using (Place place = new Place(Port))
            {
                place.Server("ACCOUNTS=true", "LAN_ACCESS=true");
                Match lan = Regex.Match(Place.Get(place.RootUrl + "api/access"), "\"lanUrls\":\\[\"([^\"]+)\"");
                string home = lan.Success ? lan.Groups[1].Value : place.RootUrl;
                using (LiveTray tray = new LiveTray(place, false))
                {
                    Assert.True(Place.Until(delegate { return tray.Line("statusItem").EndsWith("port " + Port); }));
                    // Each click starts its own xdg-open, so the second waits for the first.
                    tray.Click("Open Welberen");
                    Assert.True(Place.Until(delegate { return place.Browsed().Length == 1; }));
                    tray.Click("Settings");
                    Assert.True(Place.Until(delegate { return place.Browsed().Length == 2; }));
                    Assert.Equal(new[] { home, home.TrimEnd('/') + "#settings" }, place.Browsed());
                }
            }
        }

        [Fact]
        public void RestartServerStartsItAgainOnceWithTheTunnelAndBothEndWithTheProgram()
        {
            using (Place place = new Place(Port))
            {
                string tunnel = Path.Combine(place.Root, "ops", "installer", "tunnel.ps1");
                using (LiveTray tray = new LiveTray(place, true))
                {
                    Assert.True(place.Answers());
                    int first = place.ServerPids()[0];
                    tray.Click("Restart server");
                    Assert.True(Place.Until(delegate { return place.ServerPids().Count == 1 && place.ServerPids()[0] != first; }));
                    int second = place.ServerPids()[0];
                    Assert.True(place.Answers());
                    Assert.Single(Place.Pids(tunnel));

                    // The server that was stopped on purpose is not revived over the new one.
                    Thread.Sleep(5000);
                    Assert.Equal(new[] { second }, place.ServerPids());

                    Assert.True(tray.Quit());
                    Assert.Empty(place.ServerPids());
                    Assert.True(Place.Until(delegate { return Place.Pids(tunnel).Count == 0; }));
                }
            }
        }

        [Fact]
        public void WithoutAServerBuildTheMenuSaysSoAndStartsNothing()
        {
            using (Place place = new Place(Port))
            {
                File.Delete(Path.Combine(place.Root, "packages", "server", "dist", "main.js"));
                using (LiveTray tray = new LiveTray(place, true))
                {
                    Assert.False(Place.Until(delegate { return tray.Line("statusItem") != "Not built - run: npm run build"; }, 5));
                }
            }
        }

        [Fact]
        public void TheMenuIsDarkOnlyWhereWindowsAppsAreDark()
        {
            const string personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
            using (Place place = new Place(Port))
            {
                try
                {
                    foreach (int light in new[] { 0, 1 })
                    {
                        Registry.CurrentUser.CreateSubKey(personalize).SetValue("AppsUseLightTheme", light);
                        using (LiveTray tray = new LiveTray(place, false))
                        {
                            Color painted = OnUi(delegate
                            {
                                ContextMenuStrip menu = tray.Field<ContextMenuStrip>("menu");
                                menu.Show(0, 0);
                                using (Bitmap picture = new Bitmap(menu.Width, menu.Height))
                                {
                                    menu.DrawToBitmap(picture, new Rectangle(Point.Empty, menu.Size));
                                    menu.Close();
                                    return picture.GetPixel(menu.Width - 4, menu.Height / 2);
                                }
                            });
                            Assert.Equal(light == 0, painted.GetBrightness() < 0.5);
                        }
                    }
                }
                finally
                {
                    Registry.CurrentUser.CreateSubKey(personalize).DeleteValue("AppsUseLightTheme", false);
                }
            }
        }

        [Fact]
        public void OnlyASignedNewerReleaseIsOffered()
        {
            Assert.True(Tray.CompareVersions("2.10", "2.9") > 0);
            Assert.Equal(0, Tray.CompareVersions("1.2", "1.2.0"));
            Assert.True(Tray.CompareVersions("5.2.14", "5.2.15") < 0);

            // The release key's private half is not here: what can be shown is
            // that a feed without a good signature is not believed.
            MethodInfo signed = typeof(Tray).GetMethod("Signed", BindingFlags.NonPublic | BindingFlags.Static);
            string sha = new string('a', 64);
            foreach (string sig in new[] { null, "AAAA", "not base64" })
            {
                Assert.False((bool)signed.Invoke(null, new object[] { "WelberenSetup-9.0.0.exe", "9.0.0", sha, sig }));
            }
        }
    }
}
