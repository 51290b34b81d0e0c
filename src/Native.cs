/*
 * Declares user32 calls through P/Invoke; HostForm uses FindWindow, FindWindowEx and
 * SendMessageTimeout to find the window behind the desktop icons, then SetParent to move each
 * panel into it.
 */
using System;
using System.Runtime.InteropServices;

namespace WallpaperCalendar
{
    static class Native
    {
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] public static extern IntPtr FindWindow(string className, string windowName);
        /// <summary>
        /// A zero parent searches top-level windows, and childAfter continues after that window,
        /// which lets Attach walk every WorkerW in turn.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);
        /// <summary>
        /// The timeout is in milliseconds.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    }
}
