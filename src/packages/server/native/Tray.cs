using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Welberen
{
    // The taskbar tray application.
    //
    // The server is a child process of this program.
    // When it exits, or stops answering /api/health for 90 seconds, the program
    // starts it again after a wait that grows with repeated failures.  After five
    // failures in a row it stops restarting and says so in the menu and in a
    // balloon, until Restart server is used.
    //
    // The relay tunnel is a second child process, started through tunnel.ps1 once
    // this machine has joined a cloud.  The menu says whether the site answers
    // from outside.
    //
    // Both processes are adopted by a job, so they go with this program.
    //
    // Build:  csc /target:winexe /optimize+ /reference:System.Windows.Forms.dll,System.Drawing.dll,System.Configuration.Install.dll *.cs /out:MelveRo.exe
    internal sealed class Tray : IDisposable
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "Welberen";

        // A server that refuses to stay up must not be restarted forever.
        private const int MaxRestarts = 5;

        // A server that has been up this long was healthy, so its crash count resets.
        private const int HealthySeconds = 120;
        /// <summary>
        /// Indexed by the attempt count, clamped to the last entry. Attempts 0, 1, 2, 3 and 4 wait
        /// 2 s, 5 s, 15 s, 60 s and 60 s, so a server that keeps dying is tried for about 142 s of
        /// waiting before the program gives up.
        /// </summary>
        private static readonly int[] BackoffMs = { 2000, 5000, 15000, 60000 };

        // How long a running process may go without answering its health check
        // before it is judged to be stalled rather than just starting up.
        private const int UnresponsiveSeconds = 90;

        // Where the program looks for a release.  One small file: which version is
        // current, the file to download, its SHA-256 and a signature over them.
        // If this cannot be read or verified nothing is offered - the program never
        // downloads a guess.
        private const string FeedUrl = "https://updates.example/download/version.json";

        // The release signing key's public half, shipped inside the running program.
        // Whoever can replace the feed still cannot sign for it, because this key's
        // private half is never on the download server.
        private const string ReleaseKeyXml =
            "<RSAKeyValue><Modulus>" +
            "1dHNxuXjNgw2NXexJqdBqXj84eiGumWRl7sqv8O7LrT42NIXDMU7ZODICjEGCySlKJzHVWSFsBHGOn3JjPVVGhS" +
            "jnbtJBw7NCn/KYqb4jI+HDL9jNysbAICgaqyU19hcIfTd0H6opNMlf3xaiNNguQ3/TU75IA8iLH7N/dsT4fNismgl" +
            "xb6ot6LCKiwOMUZTAqlkf+rCCgINRXWfc1OlprVcGlWTfsy/vc4MLWWbmOLMGylgN698b1cKCWh8auuhEiQfABVMb" +
            "OnFqMGPXZTcS5G7+x3n5WNF5ucHFVCpBAC3ouh0Kf3wOTwmr7U0VEftOSnDnodJZsYhIf1gQJEd9tlbTnTUY4/HER2" +
            "B+l646FIFHA50g0fyOzbRliVY8N24Q8H301O6+Blg6oGxZS4ObW0IuJSzQiMHoM6MEtDHWqzohZTr2nNZomiz7BEh3" +
            "6/d7oUa6C0gE3A0RgKNZDPDcZStJg0ztV8ltuLT9yStJ3qSEyaV1w5oQbkdLnKY8G+h" +
            "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private static int ReadPort()
        {
            int port;
            string raw = Environment.GetEnvironmentVariable("PORT");
            // PORT must parse and lie in 1..65535. Empty, unparsable or out-of-range values fall
            // back to 8421.
            if (Int32.TryParse(raw, out port) && port > 0 && port < 65536)
            {
                return port;
            }
            return 8421;
        }

        /// <summary>
        /// Static fields start in textual order, so Port must stay above RootUrl. Swapped, RootUrl
        /// would be built while Port still holds 0.
        /// </summary>
        private static readonly int Port = ReadPort();
        internal static readonly string RootUrl = "http://127.0.0.1:" + Port + "/";

        // ----- the tray icon and menu --------------------------------------

        private readonly NotifyIcon icon;
        private readonly ContextMenuStrip menu;
        private readonly ToolStripMenuItem statusItem;
        private readonly ToolStripMenuItem restartItem;
        private readonly ToolStripMenuItem relayItem;
        private readonly ToolStripMenuItem updateItem;
        private readonly System.Windows.Forms.Timer poll;
        private readonly SynchronizationContext ui;

        // ----- the server --------------------------------------------------

        private readonly string repoRoot;
        private static string repoRootStatic;
        private readonly bool ownsServer;

        private Process server;
        private Process tunnel;
        private bool quitting;
        private bool welcomed;
        private string pendingUrl;

        // What the two addresses last were.
        private string lastRemote;
        private string lastLan;

        // ----- supervision -------------------------------------------------

        private readonly ChildJob job;
        private DateTime startedAt = DateTime.MinValue;
        private DateTime silentSince = DateTime.MinValue;
        private int attempts;
        private bool reviving;
        private bool gaveUp;

        // ----- updates -----------------------------------------------------
        //
        // Only on a packaged install.  The download is checked against the
        // SHA-256 in the signed feed.

        private DateTime nextUpdateCheck = DateTime.UtcNow.AddMinutes(1);
        private string offeredVersion;
        private string offeredFile;
        private string offeredSha;
        private bool balloonIsUpdate;
        private bool updating;

        // ----- construction ------------------------------------------------

        internal Tray(bool startServer)
        {
            // Created first so StartServer can adopt the server into it.
            job = new ChildJob();
            repoRoot = FindRepoRoot();
            ownsServer = startServer;
            // Captured here because the constructor runs on the user interface thread. It is null
            // if no context has been installed yet, and OnUi and RequestQuit then run actions
            // inline.
            ui = SynchronizationContext.Current;
            // Must be set before LoadIcon runs below; LoadIcon reads this copy to find the
            // repository's icon.
            repoRootStatic = repoRoot;

            statusItem = new ToolStripMenuItem("Starting…") { Enabled = false };
            relayItem = new ToolStripMenuItem("Checking the outside world…") { Enabled = false };
            restartItem = new ToolStripMenuItem("Restart server", null,
                delegate { RestartEverything(); });
            updateItem = new ToolStripMenuItem("Update", null,
                delegate { StartUpdate(); }) { Visible = false };

            // Light and dark following Windows itself, and round corners where
            // Windows can round them.
            var theme = new MenuTheme(MenuTheme.SystemIsDark());
            menu = new ContextMenuStrip();
            menu.ShowImageMargin = false;
            menu.Font = SystemFonts.MenuFont;
            menu.Renderer = theme;
            menu.BackColor = theme.Back;
            menu.ForeColor = theme.Fore;
            menu.Padding = new Padding(2, 6, 2, 6);
            menu.DropShadowEnabled = true;
            // Rounding needs a window handle, which only exists once the menu is first created.
            menu.HandleCreated += delegate { RoundCorners.Apply(menu.Handle); };
            menu.Items.AddRange(new ToolStripItem[] {
                statusItem, relayItem, updateItem,
                new ToolStripSeparator(),
                new ToolStripMenuItem("Open Welberen", null, delegate { Program.Browse(HomeUrl()); }),
                new ToolStripMenuItem("Settings", null, delegate { Program.Browse(SettingsUrl()); }),
                new ToolStripMenuItem("Copy address", null, delegate { CopyAddress(); }),
                restartItem,
                new ToolStripSeparator(),
                new ToolStripMenuItem("Exit Welberen Server", null, delegate { Quit(); })
            });

            icon = new NotifyIcon();
            icon.Icon = LoadIcon();
            icon.Text = "Welberen Server";
            icon.Visible = true;
            icon.ContextMenuStrip = menu;
            icon.DoubleClick += delegate { Program.Browse(HomeUrl()); };
            // A balloon click offers the update only for the update balloon. The flag is cleared
            // after any click or close, so later balloons open the page again.
            icon.BalloonTipClicked += delegate
            {
                if (balloonIsUpdate)
                {
                    StartUpdate();
                }
                else
                {
                    // pendingUrl is set only by WelcomeOnce; otherwise the click opens the home
                    // address.
                    Program.Browse(pendingUrl ?? HomeUrl());
                }
                balloonIsUpdate = false;
            };
            icon.BalloonTipClosed += delegate { balloonIsUpdate = false; };

            // Without a server of its own, Supervise and Revive do nothing, and the status line
            // only reports what answers on the port.
            if (ownsServer)
            {
                StartServer();
            }

            // A machine that has joined a cloud gets its relay back the moment it
            // logs in.  Joining is what opts a machine in; until then launching the
            // app does not sign it in to anything.
            if (Packaged && HasJoined())
            {
                StartTunnel(false);
            }

            poll = new System.Windows.Forms.Timer();
            poll.Interval = 4000;
            // A tick does not wait for an earlier Refresh that is still awaiting a request, so
            // passes can overlap. Revive's reviving and gaveUp flags keep overlapping passes from
            // restarting the server twice.
            poll.Tick += async delegate { await Refresh(); };
            poll.Start();

            // Look once straight away rather than waiting out the first tick.
            OnUi(async delegate { await Refresh(); });
        }

        // The folder this program is in, whether it was started directly or out
        // of the middle of an assembly inside memory.
        private static string HereDir()
        {
            try
            {
                string path = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(path))
                {
                    return Path.GetDirectoryName(path);
                }
            }
            catch
            {
            }
            // Location is empty for an assembly loaded from bytes, so the base folder, then the
            // working folder, stand in.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir))
            {
                return baseDir;
            }
            return Environment.CurrentDirectory;
        }

        // ----- a packaged install ------------------------------------------
        //
        // The installer lays out this instead:
        //
        //   Welberen\
        //     node.exe
        //     welberen.ico
        //     tunnel.ps1
        //     MelveRo.exe
        //     server\main.js        the bundled build, node_modules included

        private static bool IsPackaged(string dir)
        {
            return dir != null
                && File.Exists(Path.Combine(dir, "server", "main.js"))
                && File.Exists(Path.Combine(dir, "node.exe"));
        }

        private static string FindRepoRoot()
        {
            // The installed layout is checked first, so an install folder wins over any repository
            // above it.
            if (IsPackaged(HereDir()))
            {
                return HereDir();
            }

            string dir = HereDir();
            // Checks the starting folder and at most five parents. GetDirectoryName returns null
            // above a drive root, which ends the walk early.
            for (int up = 0; up < 6 && dir != null; dir = Path.GetDirectoryName(dir), up++)
            {
                if (File.Exists(Path.Combine(dir, "packages", "server", "dist", "main.js")))
                {
                    return dir;
                }
                if (File.Exists(Path.Combine(dir, "package.json")) &&
                    Directory.Exists(Path.Combine(dir, "packages")))
                {
                    return dir;
                }
            }
            // Nothing found: the working folder is used, and StartServer then reports the missing
            // build.
            return Environment.CurrentDirectory;
        }

        // The application's own icon.  Beside the program while it is still in its
        // build output, or out of ops\tray while it is in the repository.
        private Icon LoadIcon()
        {
            string beside = Path.Combine(HereDir(), "welberen.ico");
            try
            {
                if (File.Exists(beside))
                {
                    // At the size the tray draws small icons.
                    return new Icon(beside, SystemInformation.SmallIconSize);
                }

                // Otherwise the repository's own copy, then the program's icon.
                string here = Assembly.GetExecutingAssembly().Location;
                string repoCopy = Path.Combine(repoRootStatic ?? Environment.CurrentDirectory,
                    "ops", "tray", "welberen.ico");
                if (File.Exists(repoCopy))
                {
                    return new Icon(repoCopy, SystemInformation.SmallIconSize);
                }

                if (!string.IsNullOrEmpty(here))
                {
                    return Icon.ExtractAssociatedIcon(here);
                }
                return SystemIcons.Application;
            }
            catch
            {
                // Second try at the icon's default size when loading at the small size failed.
                try
                {
                    if (File.Exists(beside))
                    {
                        return new Icon(beside);
                    }
                }
                catch
                {
                }
                return SystemIcons.Application;
            }
        }

        private bool Packaged
        {
            // Recomputed on every use by checking the disk, so it follows files appearing or
            // vanishing.
            get { return IsPackaged(repoRoot); }
        }

        private string ServerEntry()
        {
            return ServerEntryIn(repoRoot);
        }

        private static string ServerEntryIn(string root)
        {
            return IsPackaged(root)
                ? Path.Combine(root, "server", "main.js")
                : Path.Combine(root, "packages", "server", "dist", "main.js");
        }

        // node.exe beside the launcher when there is one, otherwise the node on
        // PATH - which is what a development checkout relies on.
        private string NodeExe()
        {
            return NodeExeIn(repoRoot);
        }

        private static string NodeExeIn(string root)
        {
            string bundled = Path.Combine(root, "node.exe");
            return IsPackaged(root) && File.Exists(bundled) ? bundled : "node";
        }

        // ----- the server process ------------------------------------------

        private void StartServer()
        {
            string entry = ServerEntry();
            if (!File.Exists(entry))
            {
                statusItem.Text = Packaged
                    ? "Welberen Server is missing some of its files"
                    : "Not built - run: npm run build";
                return;
            }

            // Settings kept in a .env file at the root are handed to the server
            // directly instead of trusting whatever the working directory happens
            // to be.
            string envFile = Path.Combine(repoRoot, ".env");
            // Paths are quoted so spaces survive. --env-file must come before the script, because
            // node hands everything after the script to the script itself.
            string arguments = File.Exists(envFile)
                ? "--env-file=\"" + envFile + "\" \"" + entry + "\""
                : "\"" + entry + "\"";

            var info = new ProcessStartInfo(NodeExe(), arguments);
            info.WorkingDirectory = Packaged ? repoRoot : Path.Combine(repoRoot, "packages", "server");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            // Both streams are redirected and read away so the hidden child never blocks on a full
            // pipe. The empty handlers discard every line.
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["NODE_ENV"] = "production";
            // The child listens on the port this program checks.
            info.EnvironmentVariables["PORT"] = Port.ToString();

            try
            {
                server = new Process();
                server.StartInfo = info;
                // Without this, Exited is never raised.
                server.EnableRaisingEvents = true;
                server.OutputDataReceived += delegate { };
                server.ErrorDataReceived += delegate { };
                server.Exited += delegate
                {
                    // During Quit the kill is intended and must not be revived.
                    if (quitting)
                    {
                        return;
                    }
                    // Revive waits out its own back-off before starting it again.
                    Task.Run(async () => { await Revive("it exited"); });
                };
                server.Start();
                // Set only once Start has succeeded. Revive reads it to decide whether the last
                // run was healthy.
                startedAt = DateTime.UtcNow;
                // Adopted only after Start, since the job needs a running process.
                job.Adopt(server);
                server.BeginOutputReadLine();
                server.BeginErrorReadLine();
            }
            catch (Exception x)
            {
                // A null server tells Supervise that starting failed, so it does not retry.
                server = null;
                statusItem.Text = "Could not start: " + x.Message;
            }
        }

        private void StopServer()
        {
            if (server == null)
            {
                return;
            }
            try
            {
                // An exit this program asked for is not a crash to revive.
                server.EnableRaisingEvents = false;
                if (!server.HasExited)
                {
                    server.Kill();
                    // Waits at most five seconds; the handle is disposed either way.
                    server.WaitForExit(5000);
                }
            }
            catch
            {
            }
            server.Dispose();
            server = null;
        }

        private void RestartEverything()
        {
            // Clearing gaveUp and the count is the only way to resume restarting after giving up.
            attempts = 0;
            gaveUp = false;
            silentSince = DateTime.MinValue;
            if (ownsServer)
            {
                StopServer();
                StartServer();
            }
            RestartTunnel();
            icon.ShowBalloonTip(4000, "Welberen Server",
                ownsServer
                    ? "Restarting the server and the relay tunnel…"
                    : "Reconnecting the relay tunnel. Something else owns the server (--no-server).",
                ToolTipIcon.Info);
            // Look again straight away rather than waiting out the poll.
            OnUi(async delegate { await Refresh(); });
        }

        // ----- health and tunnel checks ------------------------------------

        private async Task Refresh()
        {
            bool up = await Answers(RootUrl + "api/health", 2500);

            string text = up
                ? "Welberen Server is running on port " + Port
                : "Welberen Server is not answering";
            string remote = null;
            if (up)
            {
                remote = await RemoteUrlOf(RootUrl);
            }
            // Only a known address replaces the last one, so Copy address keeps the old one while
            // the server is down.
            if (remote != null)
            {
                lastRemote = remote;
            }

            if (up)
            {
                // Replaced on every healthy pass, with null when LAN access is off, so HomeUrl
                // then falls back to this computer.
                lastLan = await LanUrlOf(RootUrl);
            }
            OnUi(delegate
            {
                // A server of ours that is not running keeps the reason already
                // given: not built, could not start, restarting or given up.
                if (up || !ownsServer || ProcessAlive())
                {
                    statusItem.Text = text;
                }
                icon.Text = (up ? "Welberen Server - running" : "Welberen Server - stopped");
                relayItem.Text = remote == null
                    ? "On this computer and this network"
                    : "Checking " + Host(remote) + "…";
            });

            if (up)
            {
                await WelcomeOnce(remote);
            }

            if (remote != null)
            {
                // Longer timeout, since this request goes out and back through the relay.
                bool outside = await Answers(remote.TrimEnd('/') + "/api/health", 6000);
                OnUi(delegate
                {
                    relayItem.Text = outside
                        ? "Reachable from anywhere: " + Host(remote)
                        : "Not reachable from outside yet";
                });
            }

            await Supervise(up);

            if (up)
            {
                // Checked only when up, because the installed version comes from the health
                // answer.
                await CheckForUpdate();
            }
        }

        // ----- updates -----------------------------------------------------

        // The feed is a small JSON file:
        //
        //   { "product": "welberen", "version": "5.2.15", "file": "WelberenSetup-5.2.15.exe",
        //     "sha256": "<lower hex>", "sig": "<base64>" }
        //
        // The signature covers the file name, the version and the SHA-256.
        private static bool Signed(string file, string version, string sha, string sig)
        {
            // A missing field or empty signature is never treated as signed.
            if (string.IsNullOrEmpty(sig) || file == null || version == null || sha == null)
            {
                return false;
            }

            // Anything that cannot be checked counts as unsigned.
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(ReleaseKeyXml);
                    // Signed text is "welberen-release|" + file + "|" + version + "|" + sha, e.g.
                    // "welberen-release|WelberenSetup-5.2.15.exe|5.2.15|<sha>". The sha is
                    // lowercased so the hex case in the feed does not matter.
                    byte[] message = Encoding.UTF8.GetBytes(
                        "welberen-release|" + file + "|" + version + "|" +
                        sha.ToLowerInvariant());
                    // RSACryptoServiceProvider verifies a PKCS#1 v1.5 signature over the SHA-256
                    // of the message. A malformed key or signature throws, and the catch turns
                    // that into false.
                    return rsa.VerifyData(message, CryptoConfig.MapNameToOID("SHA256"),
                        Convert.FromBase64String(sig.Replace("\\/", "/")));
                }
            }
            catch
            {
                return false;
            }
        }

        private async Task CheckForUpdate()
        {
            // The initial value delays the first check by a minute after start.
            if (!Packaged || updating || DateTime.UtcNow < nextUpdateCheck)
            {
                return;
            }
            // Moved on before any request is made, so a failed or refused check also waits six
            // hours.
            nextUpdateCheck = DateTime.UtcNow.AddHours(6);

            // There is no installed version unless the service is answering.
            string health = await Get(RootUrl + "api/health", 2500);
            // Null when the server does not answer, which ends the check below.
            string current = JsonString(health, "version");

            // One attempt, and nothing is offered unless all of it checks out:
            // the feed's own signature over file+version+sha, the version is
            // newer, and the file is the installer and not something pretending.
            string doc = await Get(FeedUrl, 10000);
            string latest = JsonString(doc, "version");
            string file = JsonString(doc, "file");
            string sha = JsonString(doc, "sha256");
            if (current == null || latest == null || file == null || sha == null)
            {
                return;
            }
            if (JsonString(doc, "product") != "welberen" ||
                !file.StartsWith("WelberenSetup-", StringComparison.Ordinal))
            {
                return;
            }
            // The signature is the whole point: a compromised download server can
            // rewrite the feed and the file it names, but not this.
            if (!Signed(file, latest, sha, JsonString(doc, "sig")))
            {
                return;
            }
            // A version already offered is not offered again, so the balloon does not return every
            // six hours for the same release.
            if (CompareVersions(latest, current) <= 0 || latest == offeredVersion)
            {
                return;
            }

            offeredVersion = latest;
            offeredFile = file;
            // Lowercased to match the hash computed after download.
            offeredSha = sha.ToLowerInvariant();
            OnUi(delegate
            {
                updateItem.Text = "Update to version " + latest;
                updateItem.Visible = true;
                balloonIsUpdate = true;
                icon.ShowBalloonTip(15000, "Welberen Server " + latest + " is ready",
                    "Click here to update. It takes a few minutes, and everything is kept.",
                    ToolTipIcon.Info);
            });
        }

        // Reads the feed again, downloads the installer it names into the
        // temporary folder, checks it against the signed SHA-256 and runs it
        // quietly.  Whatever goes wrong is shown in a balloon.
        private void StartUpdate()
        {
            // A second click while downloading, or a click with nothing offered, does nothing.
            if (updating || offeredFile == null)
            {
                return;
            }
            updating = true;
            updateItem.Text = "Downloading the update…";
            updateItem.Enabled = false;
            // Copies taken here so the worker does not read fields the user interface thread may
            // change.
            string version = offeredVersion;
            string file = offeredFile;
            string sha = offeredSha;
            Task.Run(() =>
            {
                string error = null;
                try
                {
                    // Blocking on Result is possible here because the pool thread has no context
                    // to deadlock on.
                    string doc = Get(FeedUrl, 10000).Result;
                    string latest = JsonString(doc, "version");
                    if (latest == null || JsonString(doc, "file") == null || JsonString(doc, "sha256") == null)
                    {
                        throw new Exception("could not read the download page");
                    }
                    // Signed is not enough: an older release was signed too, and
                    // running it would take the installed version back.
                    if (JsonString(doc, "product") != "welberen" || CompareVersions(latest, version) < 0)
                    {
                        throw new Exception("the download page no longer offers version " + version);
                    }
                    // From here the feed's current values are used rather than the offered ones.
                    // The feed may now name a newer release, and that release is signature-checked
                    // again below.
                    version = latest;
                    file = JsonString(doc, "file");
                    sha = JsonString(doc, "sha256").ToLowerInvariant();
                    if (!Signed(file, version, sha, JsonString(doc, "sig")))
                    {
                        throw new Exception(file + " is not signed with the Welberen release key");
                    }
                    // The pattern allows no path separators, so Path.Combine below stays inside
                    // the temporary folder.
                    if (!file.StartsWith("WelberenSetup-", StringComparison.Ordinal) ||
                        !Regex.IsMatch(file, @"^[A-Za-z0-9._-]+\.exe$"))
                    {
                        throw new Exception("the download page named an odd file: " + file);
                    }

                    string target = Path.Combine(Path.GetTempPath(), file);
                    using (WebClient client = new WebClient())
                    {
                        // The installer is fetched from the same folder as the feed: everything in
                        // FeedUrl up to and including its last slash, followed by the file name.
                        client.DownloadFile(FeedUrl.Substring(0, FeedUrl.LastIndexOf('/') + 1) + file, target);
                    }

                    string actual;
                    using (FileStream stream = File.OpenRead(target))
                    using (SHA256 hash = SHA256.Create())
                    {
                        // BitConverter gives "AB-CD-…" in upper case. Hyphens are removed and the
                        // rest lowercased to match the form kept in sha.
                        actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    }
                    if (actual != sha)
                    {
                        try
                        {
                            // A file that failed its check is not left behind to be run.
                            File.Delete(target);
                        }
                        catch
                        {
                        }
                        throw new Exception("the download did not match its checksum");
                    }

                    // ShellExecute lets Windows raise an elevation prompt if the installer asks
                    // for one. This program does not wait for the installer to finish.
                    Process.Start(new ProcessStartInfo(target, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
                    {
                        UseShellExecute = true
                    });
                }
                catch (Exception x)
                {
                    error = x.Message;
                }
                // Whatever the outcome, the menu item is enabled again and offers the version last
                // read.
                OnUi(delegate
                {
                    updating = false;
                    updateItem.Enabled = true;
                    updateItem.Text = "Update to version " + version;
                    if (error != null)
                    {
                        icon.ShowBalloonTip(8000, "The update did not start", error, ToolTipIcon.Warning);
                    }
                });
            });
        }

        // A dotted version compared part by part, numerically where it can be,
        // because a string comparison calls 2.10 older than 2.9.
        internal static int CompareVersions(string a, string b)
        {
            // Throws on null; callers check for null first.
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            int count = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < count; i++)
            {
                int x = 0, y = 0;
                if (i < pa.Length)
                {
                    // A part that is not a number, or is missing, counts as 0, so "5.2" equals
                    // "5.2.0" and "5.2.10" is newer than "5.2.9".
                    Int32.TryParse(pa[i], out x);
                }
                if (i < pb.Length)
                {
                    Int32.TryParse(pb[i], out y);
                }
                if (x != y)
                {
                    return x < y ? -1 : 1;
                }
            }
            return 0;
        }

        // The value of a string field in a small JSON body.  Only used on the
        // server's health answer and on the feed.
        private static string JsonString(string body, string name)
        {
            if (body == null)
            {
                return null;
            }
            string label = "\"" + name + "\"";
            // Takes the first place the quoted name appears, and the next quoted text after the
            // colon. Escapes are left as they are.
            int at = body.IndexOf(label, StringComparison.Ordinal);
            if (at < 0)
            {
                return null;
            }
            int colon = body.IndexOf(':', at + label.Length);
            int open = body.IndexOf('"', colon + 1);
            if (open < 0)
            {
                return null;
            }
            int close = body.IndexOf('"', open + 1);
            return close < 0 ? null : body.Substring(open + 1, close - open - 1);
        }

        private async Task WelcomeOnce(string remote)
        {
            if (welcomed)
            {
                return;
            }
            // Set before any await, so the welcome is tried at most once per run, even if its
            // checks fail.
            welcomed = true;

            // Only on a machine that has not joined a cloud.
            if (HasJoined())
            {
                return;
            }

            // Only while the server has no accounts switched on.
            string me = await Get(RootUrl + "api/account/me", 4000);
            // Spaces are removed so "accountsEnabled": false also matches. No answer means no
            // welcome.
            string body = me == null ? "" : me.Replace(" ", "");
            bool noAccounts = body.IndexOf("\"accountsEnabled\":false", StringComparison.Ordinal) >= 0;
            if (!noAccounts)
            {
                return;
            }
            pendingUrl = RootUrl;
            OnUi(delegate
            {
                icon.ShowBalloonTip(10000, "Welberen Server is ready",
                    "Set it up here. This icon stays next to the clock while it runs.",
                    ToolTipIcon.Info);
            });
            Program.Browse(RootUrl);
        }

        private string SettingsUrl()
        {
            return HomeUrl().TrimEnd('/') + "#settings";
        }

        private string HomeUrl()
        {
            // The LAN address when there is one, otherwise this computer's.
            string url = lastLan ?? RootUrl;
            return url.EndsWith("/") ? url : url + "/";
        }

        // The address of the site this machine has joined, if it has joined one.
        private static string JoinedUrl()
        {
            try
            {
                string file = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "welberen", "relay", "machine.json");
                if (!File.Exists(file))
                {
                    return null;
                }
                string text = File.ReadAllText(file);
                int key = text.IndexOf("\"site\"", StringComparison.Ordinal);
                if (key < 0)
                {
                    return null;
                }
                // Skips one character after the key, expected to be the colon.
                int open = text.IndexOf('"', key + "\"site\"".Length + 1);
                int close = open < 0 ? -1 : text.IndexOf('"', open + 1);
                if (close < 0)
                {
                    return null;
                }
                string url = text.Substring(open + 1, close - open - 1).Replace("\\/", "/");
                // Anything that is not an http or https address counts as not joined.
                return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                       url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    ? url : null;
            }
            catch
            {
                return null;
            }
        }

        private void CopyAddress()
        {
            string address = lastRemote ?? RootUrl;
            try
            {
                // Clipboard calls need the user interface thread; this runs from a menu click.
                Clipboard.SetText(address);
                icon.ShowBalloonTip(5000, "Copied", address, ToolTipIcon.Info);
            }
            catch (Exception x)
            {
                // If copying fails, the address is shown so it can be copied by hand.
                MessageBox.Show(
                    "Welberen Server is at:\n\n" + address + "\n\n(" + x.Message + ")",
                    "Welberen Server");
            }
        }

        // ----- restarting the server ---------------------------------------

        private async Task Supervise(bool up)
        {
            // No process at all means it could not be started, which starting it
            // again will not mend: the status line already says why.
            if (!ownsServer || quitting || server == null)
            {
                return;
            }

            // A dead process is revived without waiting out the silence period.
            if (!ProcessAlive())
            {
                silentSince = DateTime.MinValue;
                await Revive("it is not running");
                return;
            }

            if (up)
            {
                silentSince = DateTime.MinValue;
                return;
            }

            // The first silent pass only starts the clock, which a later answer clears.
            if (silentSince == DateTime.MinValue)
            {
                silentSince = DateTime.UtcNow;
                return;
            }

            // Silence must last 90 s across polls before a live process is restarted.
            if ((DateTime.UtcNow - silentSince).TotalSeconds >= UnresponsiveSeconds)
            {
                silentSince = DateTime.MinValue;
                await Revive("it stopped answering");
            }
        }

        private bool ProcessAlive()
        {
            if (server == null)
            {
                return false;
            }
            try
            {
                return !server.HasExited;
            }
            catch
            {
                return false;
            }
        }

        // Restart the server if it died.  Once the number of crashes has run out
        // the app stops restarting and says so - until the user asks again.
        private async Task Revive(string why)
        {
            if (!ownsServer || quitting || reviving || gaveUp)
            {
                return;
            }
            // Revive is entered both from the Exited handler on a pool thread and from the poll.
            // This flag lets only one run at a time.
            reviving = true;
            try
            {
                // More than 120 s since the last start counts as healthy, so the crash count
                // starts over.
                if (startedAt != DateTime.MinValue &&
                    (DateTime.UtcNow - startedAt).TotalSeconds > HealthySeconds)
                {
                    attempts = 0;
                }

                if (attempts >= MaxRestarts)
                {
                    gaveUp = true;
                    OnUi(delegate
                    {
                        statusItem.Text = "Welberen Server keeps stopping - it is not being restarted";
                        icon.Text = "Welberen Server - stopped";
                        icon.ShowBalloonTip(8000, "Welberen Server keeps stopping",
                            "Tried " + MaxRestarts + " times. Check the log, then use Restart server.",
                            ToolTipIcon.Error);
                    });
                    return;
                }

                int delay = BackoffMs[Math.Min(attempts, BackoffMs.Length - 1)];
                attempts++;
                OnUi(delegate { statusItem.Text = "Welberen Server stopped - starting it again…"; });
                // The balloon comes only on the first attempt of a run, so repeated failures do
                // not stack balloons.
                if (attempts == 1)
                {
                    OnUi(delegate
                    {
                        icon.ShowBalloonTip(4000, "Welberen Server stopped",
                            why.Substring(0, 1).ToUpperInvariant() + why.Substring(1) + ". Starting it again…",
                            ToolTipIcon.Warning);
                    });
                }

                await Task.Delay(delay);
                if (quitting)
                {
                    return;
                }

                // Posted to the user interface thread, since StartServer writes to the menu. The
                // three-second wait below starts once this is posted.
                OnUi(delegate
                {
                    StopServer();
                    StartServer();
                });

                await Task.Delay(3000);
                if (quitting)
                {
                    return;
                }
                // If the server is still down, nothing is said here; the next poll decides.
                bool back = await Answers(RootUrl + "api/health", 2500);
                if (back)
                {
                    OnUi(delegate
                    {
                        statusItem.Text = "Welberen Server is running on port " + Port;
                        icon.ShowBalloonTip(3000, "Welberen Server", "It is back up.", ToolTipIcon.Info);
                    });
                }
            }
            finally
            {
                reviving = false;
            }
        }

        // Run on the program's own thread - a balloon and a menu change may not
        // be made from the thread that noticed the server had stopped.
        private void OnUi(Action action)
        {
            if (menu.IsHandleCreated && menu.InvokeRequired)
            {
                menu.BeginInvoke(action);
                return;
            }
            // Until the menu is first shown it has no handle to tell the threads
            // apart, so the context the constructor captured takes the action there.
            if (!menu.IsHandleCreated && ui != null)
            {
                ui.Post(delegate { action(); }, null);
                return;
            }
            // Inline when already on the user interface thread, or when there is no context.
            action();
        }

        private static string Host(string url)
        {
            try
            {
                return new Uri(url).Host;
            }
            catch
            {
                return url;
            }
        }

        // Ask the server for its public address.  GET /api/health does not carry
        // it - only GET /api/access does.
        private static async Task<string> RemoteUrlOf(string root)
        {
            try
            {
                string body = await Get(root + "api/access", 2500);
                if (body == null)
                {
                    return null;
                }
                // Matches only with no space after the colon. An empty address counts as none.
                const string key = "\"remoteUrl\":\"";
                int at = body.IndexOf(key, StringComparison.Ordinal);
                if (at < 0)
                {
                    return null;
                }
                at += key.Length;
                int end = body.IndexOf('"', at);
                if (end < 0)
                {
                    return null;
                }
                string url = body.Substring(at, end - at).Replace("\\/", "/");
                return url.Length == 0 ? null : url;
            }
            catch
            {
                return null;
            }
        }

        // The LAN address the server is answering on, from /api/access - not
        // guessed, because the server may be on a port other than 8421.  Returns
        // null when LAN access is off or the server will not say.
        private static async Task<string> LanUrlOf(string root)
        {
            try
            {
                string body = await Get(root + "api/access", 2500);
                // Only when LAN access is on. Only the first entry of lanUrls is used, and it must
                // be http.
                if (body == null || body.IndexOf("\"lanEnabled\":true", StringComparison.Ordinal) < 0)
                {
                    return null;
                }
                const string key = "\"lanUrls\":[\"";
                int at = body.IndexOf(key, StringComparison.Ordinal);
                if (at < 0)
                {
                    return null;
                }
                at += key.Length;
                int end = body.IndexOf('"', at);
                if (end < 0)
                {
                    return null;
                }
                string url = body.Substring(at, end - at).Replace("\\/", "/");
                return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? url : null;
            }
            catch
            {
                return null;
            }
        }

        // ----- the outbound connection -------------------------------------
        //
        // Newer TLS versions are switched on before the first request rather
        // than relying on the system's defaults.

        static Tray()
        {
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Kept as a separate step so that, where this enum value is not supported and the
                // line throws, the assignment above still stands.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13;
            }
            catch
            {
            }
        }

        private static async Task<string> Get(string url, int timeoutMs)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                request.Method = "GET";
                // Timeout holds only for a request that is not asynchronous, so a
                // server that takes the connection and never answers is cut off here.
                using (CancellationTokenSource cancel = new CancellationTokenSource(timeoutMs))
                using (cancel.Token.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return await reader.ReadToEndAsync();
                }
            }
            catch
            {
                return null;
            }
        }

        private static async Task<bool> Answers(string url, int timeoutMs)
        {
            return (await Get(url, timeoutMs)) != null;
        }

        // ----- the tunnel --------------------------------------------------

        private string TunnelScript()
        {
            return TunnelScriptIn(repoRoot);
        }

        private static string TunnelScriptIn(string root)
        {
            // A packaged install keeps it beside the launcher.  Otherwise it is
            // the installer's copy in the repository.
            string local = Path.Combine(root, "tunnel.ps1");
            return IsPackaged(root) && File.Exists(local)
                ? local
                : Path.Combine(root, "ops", "installer", "tunnel.ps1");
        }

        // Whether this machine has been joined to a cloud - the only signal there is
        // that opting in happened.  This app must not start the relay tunnel
        // until then: doing so would sign the machine in behind the user's back.
        private static bool HasJoined()
        {
            string appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Only the file's existence is tested here.
            return File.Exists(Path.Combine(appdata, "welberen", "relay", "machine.json"));
        }

        private void StartTunnel(bool complainIfMissing)
        {
            // A tunnel that is still running is left alone, so calling this twice starts one.
            if (tunnel != null)
            {
                try
                {
                    if (!tunnel.HasExited)
                    {
                        return;
                    }
                }
                catch
                {
                }
            }

            string script = TunnelScript();
            if (!File.Exists(script))
            {
                if (complainIfMissing)
                {
                    MessageBox.Show("Welberen Server cannot find:\n" + script,
                        "Welberen Server");
                }
                return;
            }

            try
            {
                // Bypass applies to this one PowerShell process only.
                tunnel = Process.Start(new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = repoRoot
                });
                // Process.Start can return null; only a real process is adopted.
                if (tunnel != null)
                {
                    job.Adopt(tunnel);
                }
            }
            catch (Exception x)
            {
                if (complainIfMissing)
                {
                    MessageBox.Show("Could not start the tunnel:\n" + x.Message,
                        "Welberen Server");
                }
            }
        }

        private void RestartTunnel()
        {
            if (tunnel != null)
            {
                try
                {
                    if (!tunnel.HasExited)
                    {
                        tunnel.Kill();
                    }
                }
                catch
                {
                }
                tunnel = null;
            }
            // Complaints are shown here because a restart is something the user asked for.
            StartTunnel(true);
        }

        // ----- run at start-up ---------------------------------------------

        // The path the Run-key value points at: the running exe.
        internal static string ExePath()
        {
            string location = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(location))
            {
                return location;
            }
            return Path.Combine(HereDir(), "MelveRo.exe");
        }

        private static bool RunsAtStartup()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    string value = key == null ? null : key.GetValue(RunValue) as string;
                    if (string.IsNullOrEmpty(value))
                    {
                        return false;
                    }
                    // Asking, not editing - an older form of the value, without
                    // the path quoted, is still this install being on.
                    return value.IndexOf(ExePath(),
                        StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                return false;
            }
        }

        // ----- reports -------------------------------------------------------

        // The same checks the status line runs, as text for a command line.
        internal static string StatusReport()
        {
            // Blocks on Result; meant for a command line, with no user interface thread to block.
            bool up = Answers(RootUrl + "api/health", 2500).Result;
            List<string> lines = new List<string>();
            lines.Add("server: " + (up ? "running on port " + Port : "not answering"));
            // Also checks that the root page itself is served, not just the API.
            lines.Add("web app: " + (Answers(RootUrl, 2500).Result ? "served" : "not served"));
            string remote = up ? RemoteUrlOf(RootUrl).Result : null;
            if (remote == null)
            {
                lines.Add("outside: no public address configured");
            }
            else
            {
                bool reached = Answers(remote.TrimEnd('/') + "/api/health", 6000).Result;
                lines.Add("outside: " + (reached ? "reachable" : "NOT reachable") + " at " + remote);
            }
            lines.Add("startup: " + (RunsAtStartup() ? "on" : "off"));
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        // Where this install finds its parts, as text for a command line.
        internal static string PathReport()
        {
            string root = FindRepoRoot();
            List<string> lines = new List<string>();
            lines.Add("layout: " + (IsPackaged(root) ? "installed" : "repo"));
            lines.Add("root: " + root);
            lines.Add("server: " + ServerEntryIn(root) + (File.Exists(ServerEntryIn(root)) ? "" : "  (MISSING)"));
            lines.Add("node: " + NodeExeIn(root));
            lines.Add("working dir: " + (IsPackaged(root) ? root : Path.Combine(root, "packages", "server")));
            string script = TunnelScriptIn(root);
            lines.Add("tunnel: " + script + (File.Exists(script) ? "" : "  (MISSING)"));
            lines.Add("joined: " + (HasJoined() ? "yes" : "no"));
            lines.Add("url: " + RootUrl);
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        // The startup switch without the window, for anyone checking or fixing
        // a machine from a command line.  "--startup status|on|off".
        internal static string StartupVerb(string verb)
        {
            // No verb, or null, means status.
            string action = verb == null ? "status" : verb.Trim().ToLowerInvariant();
            if (action == "on" || action == "off")
            {
                bool on = action == "on";
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        if (key == null)
                        {
                            return "startup: could not open the Run key";
                        }
                        if (on)
                        {
                            // Quoted so a path with spaces runs as one program.
                            key.SetValue(RunValue, "\"" + ExePath() + "\"");
                        }
                        else
                        {
                            // false means no error when the value is already absent.
                            key.DeleteValue(RunValue, false);
                        }
                    }
                }
                catch (Exception x)
                {
                    return "startup: " + x.Message;
                }
            }
            else if (action != "status")
            {
                return "startup: expected on, off or status";
            }
            // After on or off, reports the state as read back from the registry.
            return "startup: " + (RunsAtStartup() ? "on" : "off");
        }

        // ----- exit ---------------------------------------------------------

        // Quitting may be asked for from a thread other than the user interface
        // thread, and the message loop may only be ended from that thread, so
        // the request is posted there.
        internal void RequestQuit()
        {
            if (quitting)
            {
                return;
            }

            // The context is captured in the constructor, which runs on the user
            // interface thread - so this posts to it.
            if (ui != null)
            {
                ui.Post(delegate { Quit(); }, null);
                return;
            }

            // No context to post to: quit here.
            Quit();
        }

        private void Quit()
        {
            // Set first, so Exited, Revive and Supervise see it before the server is killed.
            quitting = true;
            poll.Stop();
            StopServer();
            // Hidden before exit so no stale icon is left next to the clock.
            icon.Visible = false;
            Application.Exit();
        }

        public void Dispose()
        {
            quitting = true;
            if (poll != null)
            {
                poll.Dispose();
            }
            StopServer();
            // The job goes after the server, taking any remaining child such as the tunnel with
            // it.
            job.Dispose();
            if (icon != null)
            {
                icon.Visible = false;
                icon.Dispose();
            }
            if (menu != null)
            {
                menu.Dispose();
            }
        }
    }
}
