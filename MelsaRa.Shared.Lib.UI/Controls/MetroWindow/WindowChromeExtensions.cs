using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;

/// <summary>Window chrome helpers for the applications' main windows (call from OnSourceInitialized).</summary>
public static class WindowChromeExtensions
{
    private const int WM_GETMINMAXINFO = 0x0024;
    private const int WM_NCHITTEST = 0x0084;
    private const int HTMAXBUTTON = 9;
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>
    /// Keeps a maximized window inside the work area of its monitor, so it does not cover the task
    /// bar (needed for windows that draw their own frame). Returns whether the hook is set.
    /// </summary>
    public static bool InitMaximizeWindow(this Window window)
    {
        // Before the window has its handle (before OnSourceInitialized) there is no HwndSource and
        // nothing is hooked.
        if (PresentationSource.FromVisual(window) is not HwndSource source)
        {
            return false;
        }

        source.AddHook(MaximizeHook);
        return true;
    }

    /// <summary>
    /// Lets Windows 11 show its snap layouts over the window's own maximize button (a button named
    /// "MaximizeButton" or "PART_MaximizeButton"). Returns whether such a button was found.
    /// </summary>
    public static bool InitSnapLayout(this Window window)
    {
        // The button is looked up once; one that appears later in the tree is not found.
        if (PresentationSource.FromVisual(window) is not HwndSource source || FindMaximizeButton(window) is not { } button)
        {
            return false;
        }

        source.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            // Other messages, and hits while the button is hidden, keep the default handling.
            if (msg != WM_NCHITTEST || !button.IsVisible)
            {
                return IntPtr.Zero;
            }

            long packed = lParam.ToInt64();
            // The low and high 16 bits hold signed screen x and y; the short casts keep negative
            // coordinates, e.g. 0xFFF6 gives -10 on a monitor left of the primary.
            var screen = new Point((short)(packed & 0xFFFF), (short)((packed >> 16) & 0xFFFF));
            try
            {
                Point local = button.PointFromScreen(screen);
                if (local.X >= 0 && local.Y >= 0 && local.X < button.ActualWidth && local.Y < button.ActualHeight)
                {
                    // Reporting the maximize button area lets Windows show its snap layouts;
                    // handled keeps the message from the window's further processing.
                    handled = true;
                    return new IntPtr(HTMAXBUTTON);
                }
            }
            catch (InvalidOperationException)
            {
                // The button is not connected to a presentation source right now.
            }

            return IntPtr.Zero;
        });
        return true;
    }

    private static Button? FindMaximizeButton(DependencyObject root)
    {
        if (root is Button { Name: "MaximizeButton" or "PART_MaximizeButton" } button)
        {
            return button;
        }

        if (root is FrameworkElement element && (element.FindName("MaximizeButton") ?? element.FindName("PART_MaximizeButton")) is Button named)
        {
            return named;
        }

        // Depth first over the visual tree; the first match wins.
        int count = root is Visual ? VisualTreeHelper.GetChildrenCount(root) : 0;
        for (int i = 0; i < count; i++)
        {
            if (FindMaximizeButton(VisualTreeHelper.GetChild(root, i)) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    private static IntPtr MaximizeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_GETMINMAXINFO)
        {
            return IntPtr.Zero;
        }

        IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        // cbSize must be set before GetMonitorInfo fills the structure.
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
        {
            return IntPtr.Zero;
        }

        MINMAXINFO minMax = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        // Position is relative to the monitor, size is that of the work area: a 1920x1080 monitor
        // with a 40-pixel task bar at the bottom gives position 0,0 and size 1920x1040.
        minMax.ptMaxPosition.X = Math.Abs(info.rcWork.Left - info.rcMonitor.Left);
        minMax.ptMaxPosition.Y = Math.Abs(info.rcWork.Top - info.rcMonitor.Top);
        minMax.ptMaxSize.X = Math.Abs(info.rcWork.Right - info.rcWork.Left);
        minMax.ptMaxSize.Y = Math.Abs(info.rcWork.Bottom - info.rcWork.Top);
        Marshal.StructureToPtr(minMax, lParam, true);
        return IntPtr.Zero;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
}
