/*
 * Frees icon handles, such as the Shfileinfo.hIcon that SHGetFileInfo returns.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

internal static class User32
{
    [DllImport("User32.dll")]
    public static extern int DestroyIcon(nint hIcon);
}
