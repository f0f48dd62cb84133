using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Welberen
{
    // The start of MelveRo.exe.  The report switches print and end; anything
    // else runs the tray until it is quit.
    //
    //   --status                 what the status line would say
    //   --paths                  where this install finds its parts
    //   --startup [on|off|status] whether it starts at log-in
    //   --no-server              the tray without a server of its own
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The reports wait on the network synchronously, so they run before
            // a user interface context is installed that they could block.
            if (Array.IndexOf(args, "--status") >= 0)
            {
                Console.WriteLine(Tray.StatusReport());
                return;
            }
            if (Array.IndexOf(args, "--paths") >= 0)
            {
                Console.WriteLine(Tray.PathReport());
                return;
            }
            int startup = Array.IndexOf(args, "--startup");
            if (startup >= 0)
            {
                Console.WriteLine(Tray.StartupVerb(startup + 1 < args.Length ? args[startup + 1] : null));
                return;
            }

            // The Tray captures the current context so that RequestQuit can post
            // to this thread, so the context has to be in place before it exists.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (Tray tray = new Tray(Array.IndexOf(args, "--no-server") < 0))
            {
                // Ctrl+C in the terminal that started the program ends it through
                // Quit, so the server goes with it.  This runs on another thread.
                Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
                {
                    e.Cancel = true;
                    tray.RequestQuit();
                };
                Application.Run();
            }
        }

        // Opens an address in the default browser.  Under Mono on Linux a shell
        // execute of an address can fail with "Cannot find the specified file",
        // so xdg-open is asked directly.  A browser that cannot be opened must
        // not end the program.
        internal static void Browse(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                try
                {
                    Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
                }
                catch
                {
                }
            }
        }
    }
}
