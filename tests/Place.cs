using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests share ports, the clipboard and the process's working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welberen.Tests
{
    // A place for one test: a copy of stubs/ as the root, a HOME of its own (so
    // that "joined" and Mono's registry are the test's), a port, an xdg-open on
    // PATH that records the address it is given, and MelveRo.exe run as its
    // users run it.  Dispose ends every process that was started in it.
    internal sealed class Place : IDisposable
    {
        internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelveRo.exe");
        private static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH");

        internal readonly string Root;
        internal readonly string Home;
        internal readonly int Port;
        internal readonly string RootUrl;
        internal readonly string SearchPath;
        private readonly string dir;
        private readonly string browsed;
        private readonly List<Process> started = new List<Process>();

        internal Place(int port = 0)
        {
            dir = Path.Combine(Path.GetTempPath(), "melvero-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(dir, "root");
            Home = Path.Combine(dir, "home");
            Port = port == 0 ? FreePort() : port;
            RootUrl = "http://127.0.0.1:" + Port + "/";
            browsed = Path.Combine(dir, "browsed.txt");
            Directory.CreateDirectory(dir);
            Process.Start("cp", "-r '" + Path.Combine(Repo(), "stubs") + "' '" + Root + "'").WaitForExit();
            Directory.CreateDirectory(Home);
            string bin = Path.Combine(dir, "bin");
            Directory.CreateDirectory(bin);
            Script(Path.Combine(bin, "xdg-open"), "echo \"$1\" >> '" + browsed + "'");
            SearchPath = bin + ":" + Path.Combine(Root, "bin") + ":" + SystemPath;
        }

        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Repo()
        {
            string at = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(at, "stubs")))
            {
                at = Path.GetDirectoryName(at.TrimEnd('/'));
            }
            return at;
        }

        internal static void Script(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x '" + path + "'").WaitForExit();
        }

        // The machine has joined a cloud: what the relay's join leaves behind.
        internal void Join()
        {
            string relay = Path.Combine(Home, ".local", "share", "welberen", "relay");
            Directory.CreateDirectory(relay);
            File.WriteAllText(Path.Combine(relay, "machine.json"), "{\"site\":\"https://example.test/\"}");
        }

        // A packaged install beside this place's root: node.exe, server\main.js
        // and tunnel.ps1 beside a copy of MelveRo.exe.
        internal string Packaged()
        {
            string install = Path.Combine(dir, "install");
            Directory.CreateDirectory(Path.Combine(install, "server"));
            File.Copy(Exe, Path.Combine(install, "MelveRo.exe"));
            File.Copy(Path.Combine(Root, "packages", "server", "dist", "main.js"), Path.Combine(install, "server", "main.js"));
            File.Copy(Path.Combine(Root, "packages", "server", "package.json"), Path.Combine(install, "package.json"));
            File.Copy(Path.Combine(Root, "ops", "installer", "tunnel.ps1"), Path.Combine(install, "tunnel.ps1"));
            Script(Path.Combine(install, "node.exe"), "exec node \"$@\"");
            return install;
        }

        // MelveRo.exe started in this place, with stubs/ as its working directory.
        internal Process Start(string arguments, string exe = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + (exe ?? Exe) + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = Root;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["PORT"] = Port.ToString();
            info.EnvironmentVariables["PATH"] = SearchPath;
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            Process process = Process.Start(info);
            started.Add(process);
            return process;
        }

        // A report switch, run to its end: what it printed.
        internal string Run(string arguments, string exe = null)
        {
            Process process = Start(arguments, exe);
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000));
            return output;
        }

        // The server stand-in started directly, with settings as the .env gives them.
        internal void Server(params string[] settings)
        {
            ProcessStartInfo info = new ProcessStartInfo("node",
                "\"" + Path.Combine(Root, "packages", "server", "dist", "main.js") + "\"");
            info.UseShellExecute = false;
            info.EnvironmentVariables["PORT"] = Port.ToString();
            foreach (string setting in settings)
            {
                string[] pair = setting.Split(new[] { '=' }, 2);
                info.EnvironmentVariables[pair[0]] = pair[1];
            }
            Process.Start(info).Dispose();
            Assert.True(Answers());
        }

        // Whether the server at this place's port answers its health check within 20 s.
        internal bool Answers()
        {
            return Until(delegate { return Get(RootUrl + "api/health") != null; });
        }

        internal string[] Browsed()
        {
            return File.Exists(browsed) ? File.ReadAllLines(browsed) : new string[0];
        }

        // The processes whose command line holds marker, found through /proc.
        internal static List<int> Pids(string marker)
        {
            List<int> found = new List<int>();
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(proc), out pid))
                {
                    continue;
                }
                try
                {
                    if (File.ReadAllText(Path.Combine(proc, "cmdline")).Replace('\0', ' ').Contains(marker))
                    {
                        found.Add(pid);
                    }
                }
                catch (IOException)
                {
                }
            }
            return found;
        }

        internal List<int> ServerPids()
        {
            return Pids(Path.Combine(Root, "packages", "server", "dist", "main.js"));
        }

        internal static string Get(string url)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    return client.DownloadString(url);
                }
            }
            catch (WebException)
            {
                return null;
            }
        }

        internal static bool Until(Func<bool> done, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            foreach (Process process in started)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            foreach (int pid in Pids(dir))
            {
                try
                {
                    Process.GetProcessById(pid).Kill();
                }
                catch
                {
                    // It ended meanwhile.
                }
            }
            Directory.Delete(dir, true);
        }
    }
}
