using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace WallpaperCalendar
{
    static class Program
    {
        static Mutex instanceMutex;
        static DateTime startedAt;
        static string[] mainArgs = new string[0];
        static bool respawnDone = false;
        static readonly object respawnLock = new object();

        // One-shot re-attach guard: if the wallpaper layer goes away while we are running, we
        // spawn a fresh copy of ourselves and let this one exit. A user-requested exit
        // (HostForm.userExit) skips this, and we give up after a handful of rapid attempts.
        static void RespawnIfUnexpected(string reason)
        {
            lock (respawnLock)
            {
                // The flag is set under the lock, so the crash handler and the end of Main
                // together relaunch at most once per process.
                if (respawnDone || HostForm.userExit) return;
                respawnDone = true;
            }

            // n stays 0 when no --respawn= argument exists or it fails to parse; Substring(10)
            // drops the prefix, so "--respawn=3" gives 3 and the child receives "--respawn=4".
            int n = 0;
            foreach (string a in mainArgs)
                if (a.StartsWith("--respawn=")) int.TryParse(a.Substring(10), out n);

            // Running longer than five minutes resets the count, so the limit only guards a tight crash loop.
            if ((DateTime.Now - startedAt).TotalMinutes > 5) n = 0;

            if (n >= 5)
            {
                HostForm.Log(reason + " — giving up after 5 rapid respawns");
                return;
            }
            HostForm.Log(reason + " — relaunching to re-attach (respawn " + (n + 1) + ")");

            // The child must not find our instance alive, so drop the mutex before spawning it.
            try { instanceMutex.ReleaseMutex(); } catch { }
            try { instanceMutex.Close(); } catch { }

            Thread.Sleep(1500);

            try
            {
                // The child gets only --respawn, not --autostart, so it skips the logon delay.
                Process.Start(Application.ExecutablePath, "--respawn=" + (n + 1));
            }
            catch { }
        }

        [STAThread]
        static void Main()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "--autostart") >= 0)
            {
                // At logon the desktop is still loading, so wait before attaching:
                // 8 s for a portable copy, 45 s otherwise.
                Thread.Sleep(
                    Directory.Exists(Path.Combine(
                        Path.GetDirectoryName(Application.ExecutablePath), "portable-data"))
                        ? 8000 : 45000);
            }
            bool created;
            // Initial ownership is requested; created is false when another process already holds
            // this name, and that copy keeps running alone.
            instanceMutex = new Mutex(true, "WallpaperCalendarEngine", out created);
            if (!created) return; // another copy is already running
            GC.KeepAlive(instanceMutex);
            // Arguments are kept only after the mutex is won, so the respawn count comes from this
            // run's own command line.
            mainArgs = args;

            AppDomain.CurrentDomain.UnhandledException += (s, ue) =>
            {
                HostForm.Log("UNHANDLED EXCEPTION: " + ue.ExceptionObject);
                RespawnIfUnexpected("engine crashed");
            };

            // Paths must resolve from the exe's own folder, not from whatever folder
            // the process happens to be started in.
            try
            {
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Application.ExecutablePath));
            }
            catch { }

            HostForm.WaitForConfigDir();

            // Force TLS 1.2 for https requests.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // If this call throws, the older system-wide DPI awareness call is used instead.
            try { Native.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch
            {
                try { Native.SetProcessDPIAware(); } catch { }
            }
            Application.EnableVisualStyles();
            // Taken just before the form runs, so the five-minute window does not include the
            // logon delay or the config wait.
            startedAt = DateTime.Now;
            Application.Run(new HostForm());
            // Reached whenever the message loop ends; a user exit is filtered out inside
            // RespawnIfUnexpected.
            RespawnIfUnexpected("wallpaper layer died");
        }
    }

    class PanelWin
    {
        public Form Form;
        public Microsoft.Web.WebView2.WinForms.WebView2 View;
        public Screen Screen;
        public bool KeysOn;
    }
}
