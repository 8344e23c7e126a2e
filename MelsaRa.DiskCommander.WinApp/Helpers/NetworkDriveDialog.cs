using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

/// <summary>The Windows dialog that maps a network share to a drive letter.</summary>
internal static class NetworkDriveDialog
{
    private const int ResourceTypeDisk = 1;
    private const int NoError = 0;

    [DllImport("mpr.dll")]
    private static extern int WNetConnectionDialog(IntPtr hwnd, int type);

    /// <summary>Shows the dialog; true when a drive was connected.</summary>
    public static bool Show(Window? owner)
    {
        IntPtr handle = owner != null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero;
        return WNetConnectionDialog(handle, ResourceTypeDisk) == NoError;
    }
}
