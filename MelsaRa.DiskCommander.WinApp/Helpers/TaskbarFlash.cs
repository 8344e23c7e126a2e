using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

/// <summary>Flashes a window's taskbar button until the user brings the window to the front.</summary>
internal static class TaskbarFlash
{
    private const uint FlashwAll = 3;
    private const uint FlashwTimerNoFg = 12;

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashWInfo
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashWInfo info);

    /// <summary>
    /// Flashes the taskbar button of <paramref name="window"/> unless it is the active window. False when
    /// there is nothing to flash (no window, or it is not shown).
    /// </summary>
    public static bool UntilActive(Window? window)
    {
        if (window == null || !window.IsVisible)
            return false;
        if (window.IsActive)
            return true;
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
            return false;
        var info = new FlashWInfo
        {
            cbSize = (uint)Marshal.SizeOf<FlashWInfo>(),
            hwnd = handle,
            dwFlags = FlashwAll | FlashwTimerNoFg,
        };
        FlashWindowEx(ref info);
        return true;
    }
}
