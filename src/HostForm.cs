using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WallpaperCalendar
{
    // Keeps the message loop and is never seen; each screen gets its own panel.
    class HostForm : Form
    {
        public static bool userExit;
        static readonly string exeDir = Path.GetDirectoryName(Application.ExecutablePath);

        static readonly string configDir = Directory.Exists(Path.Combine(exeDir, "portable-data"))
            ? Path.Combine(exeDir, "portable-data")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WallpaperCalendar");

        // A roaming or redirected profile can come up after logon, so retry for up to a minute.
        public static void WaitForConfigDir()
        {
            for (int i = 0; i < 60; i++)
            {
                try { Directory.CreateDirectory(configDir); return; }
                catch { Thread.Sleep(1000); }
            }
        }

        // Never throws: the crash handler calls it.
        public static void Log(string message)
        {
            try
            {
                File.AppendAllText(Path.Combine(configDir, "engine.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine);
            }
            catch { }
        }

        public HostForm()
        {
            foreach (Screen s in Screen.AllScreens)
            {
                PanelWin p = new PanelWin { Screen = s, View = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill } };
                p.Form = new Form { Text = "Wallpaper Calendar", FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual, Bounds = s.Bounds };
                p.View.Source = new Uri(Path.Combine(exeDir, "calendar.html"));
                p.Form.Controls.Add(p.View);
                // The user or the session ending asks a panel to close; losing its window does not.
                p.Form.FormClosing += (o, e) => userExit |= e.CloseReason == CloseReason.UserClosing
                    || e.CloseReason == CloseReason.WindowsShutDown;
                p.Form.HandleDestroyed += (o, e) => Close();
                p.Form.Show();
                Attach(p);
            }
        }

        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated) CreateHandle();
            base.SetVisibleCore(false);
        }

        // Progman splits a WorkerW off behind the icons; the panel goes into the WorkerW after
        // the one that holds SHELLDLL_DefView, or into Progman itself when none does.
        static void Attach(PanelWin p)
        {
            try
            {
                IntPtr progman = Native.FindWindow("Progman", null), layer = progman, result;
                Native.SendMessageTimeout(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, 0, 1000, out result);
                for (IntPtr w = IntPtr.Zero; (w = Native.FindWindowEx(IntPtr.Zero, w, "WorkerW", null)) != IntPtr.Zero; )
                    if (Native.FindWindowEx(w, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                        layer = Native.FindWindowEx(IntPtr.Zero, w, "WorkerW", null);
                Native.SetParent(p.Form.Handle, layer);
                p.Form.Location = p.Screen.Bounds.Location - (Size)SystemInformation.VirtualScreen.Location;
            }
            catch (Exception e)
            {
                Log("no wallpaper layer on this desktop: " + e.Message);
            }
        }
    }
}
