/*
 * Declares the Win32 DestroyIcon import, which frees an icon handle.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.DiskStat.WinApp.Helpers
{
    static class User32
    {
        [DllImport("User32.dll")]
        public static extern int DestroyIcon(IntPtr hIcon);
    }
}
