using System.Drawing;
using System.Runtime.InteropServices;

namespace MelsaRa.ValnoLio.Desktop.Windows;

/// <summary>
/// What the taskbar does to other programs' windows: their icon, a tab click, the geometry fix.
/// </summary>
public static class WindowOps
{
    private const uint WM_GETICON = 0x007F;
    private const int ICON_SMALL = 0;
    private const int ICON_SMALL2 = 2;
    private const int GCLP_HICONSM = -34;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const int SW_MINIMIZE = 6;
    private const int SW_RESTORE = 9;
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_NOACTIVATE = 0x08000000;
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
    private static readonly nint HWND_BOTTOM = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    private static extern nint SendMessageTimeout(nint window, uint message, nint wParam, nint lParam, uint flags, uint timeout, out nint result);

    [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
    private static extern nint GetClassLongPtr(nint window, int index);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(nint window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);

    /// <summary>The window's small icon, or 0 when it has none; the handle is not owned.</summary>
    public static nint SmallIcon(nint window)
    {
        // A hung program must not stall the refresh tick, so each question waits at most 50 ms.
        foreach (int kind in (int[])[ICON_SMALL2, ICON_SMALL])
        {
            if (SendMessageTimeout(window, WM_GETICON, kind, 0, SMTO_ABORTIFHUNG, 50, out nint icon) != 0 && icon != 0)
            {
                return icon;
            }
        }

        return GetClassLongPtr(window, GCLP_HICONSM);
    }

    /// <summary>The window in front.</summary>
    public static nint Foreground() => GetForegroundWindow();

    /// <summary>
    /// A minimized window is restored, the window in front is minimized, any other is brought to
    /// the front.
    /// </summary>
    public static TabAction TabActionFor(bool minimized, bool inFront) =>
        minimized ? TabAction.Restore : inFront ? TabAction.Minimize : TabAction.BringToFront;

    /// <summary>Does what a click on the window's tab asks for.</summary>
    public static void Click(nint window)
    {
        switch (TabActionFor(IsIconic(window), window == GetForegroundWindow()))
        {
            case TabAction.Restore:
                _ = ShowWindow(window, SW_RESTORE);
                _ = SetForegroundWindow(window);
                break;
            case TabAction.Minimize:
                _ = ShowWindow(window, SW_MINIMIZE);
                break;
            default:
                _ = SetForegroundWindow(window);
                break;
        }
    }

    /// <summary>
    /// A window lying wholly outside the screen is moved off-screen back into the free area; one
    /// that reaches below the free area (under the taskbar) is fitted above the taskbar.
    /// </summary>
    public static WindowFix FixFor(Rectangle window, Rectangle screen, Rectangle area) =>
        !window.IntersectsWith(screen) ? WindowFix.MoveOffScreen
        : window.Bottom > area.Bottom ? WindowFix.FitAboveTaskbar
        : WindowFix.None;

    /// <summary>
    /// Corrects a window's geometry against the free area (device pixels). Minimized and
    /// maximized windows are left alone: the work area already bounds a maximized window.
    /// </summary>
    public static WindowFix Fix(nint window, Rectangle screen, Rectangle area)
    {
        if (IsIconic(window) || IsZoomed(window) || !GetWindowRect(window, out RECT r))
        {
            return WindowFix.None;
        }

        Rectangle bounds = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        WindowFix fix = FixFor(bounds, screen, area);
        int width = Math.Min(bounds.Width, area.Width);
        int height = Math.Min(bounds.Height, area.Height);

        switch (fix)
        {
            case WindowFix.MoveOffScreen:
                _ = SetWindowPos(window, 0, area.Left, area.Top, width, height, SWP_NOZORDER | SWP_NOACTIVATE);
                break;
            case WindowFix.FitAboveTaskbar:
                _ = SetWindowPos(window, 0, bounds.Left, Math.Max(area.Top, area.Bottom - height), width, height, SWP_NOZORDER | SWP_NOACTIVATE);
                break;
        }

        return fix;
    }

    /// <summary>Puts the window behind all others without activating it.</summary>
    public static void SendToBack(nint window) =>
        _ = SetWindowPos(window, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

    /// <summary>
    /// Clicks on the window no longer activate it, so the window in front stays in front.
    /// </summary>
    public static void MakeNonActivating(nint window) =>
        _ = SetWindowLongPtr(window, GWL_EXSTYLE, (nint)((long)GetWindowLongPtr(window, GWL_EXSTYLE) | WS_EX_NOACTIVATE));
}
