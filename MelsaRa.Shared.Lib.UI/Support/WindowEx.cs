using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Placement and activation helpers for windows.</summary>
public static class WindowEx
{
    /// <summary>
    /// Centres the window on its owner, or on the work area of the screen under the mouse when it
    /// has none. Effective for windows that are not shown yet.
    /// </summary>
    public static void CenterWindow(this Window window)
    {
        if (window.Owner != null || TryGetActiveOwner(window) is { } owner && SetOwner(window, owner))
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    /// <summary>
    /// Moves a shown window to the centre of its owner. With <paramref name="shadow"/> the owner's
    /// rectangle is taken without its invisible resize border (the drop shadow of Windows 10/11).
    /// </summary>
    public static void CenterOnOwner(this Window window, bool shadow = true)
    {
        Window? owner = window.Owner ?? TryGetActiveOwner(window);
        if (owner == null || owner.WindowState == WindowState.Minimized)
        {
            return;
        }

        Rect ownerBounds = owner.WindowState == WindowState.Maximized
            ? SystemParameters.WorkArea
            : new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
        if (shadow && owner.WindowState == WindowState.Normal)
        {
            // The resize border of a standard window is drawn outside its visible frame.
            double border = SystemParameters.ResizeFrameVerticalBorderWidth + SystemParameters.FixedFrameVerticalBorderWidth;
            ownerBounds.Inflate(-border, 0);
            ownerBounds.Height = Math.Max(0, ownerBounds.Height - border);
        }

        double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        if (double.IsNaN(width) || double.IsNaN(height))
        {
            return;
        }

        Point position = CenteredPosition(ownerBounds, new Size(width, height));
        window.Left = position.X;
        window.Top = position.Y;
    }

    /// <summary>The top-left corner that centres a window of the size on the bounds.</summary>
    internal static Point CenteredPosition(Rect bounds, Size size)
    {
        return new Point(bounds.Left + (bounds.Width - size.Width) / 2, bounds.Top + (bounds.Height - size.Height) / 2);
    }

    /// <summary>
    /// Lets a second start of the application bring this window back: when a later instance asks
    /// the running one to come to the front (<see cref="SingleInstance.ActivationRequested"/>), the
    /// window is restored to the foreground. Returns whether the window listens.
    /// </summary>
    public static bool InitSingleInstance(this Window window)
    {
        SingleInstance.ActivationRequested += (_, _) => window.Dispatcher.BeginInvoke(() => window.RestoreToForeground());
        return true;
    }

    /// <summary>Restores the window from the task bar or tray and brings it to the front.</summary>
    public static void RestoreToForeground(this Window window)
    {
        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        // Topmost on and off lifts the window above others without keeping it there.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
        {
            _ = SetForegroundWindow(handle);
        }
    }

    private static Window? TryGetActiveOwner(Window window)
    {
        Application? application = Application.Current;
        if (application == null)
        {
            return null;
        }

        return application.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && !ReferenceEquals(w, window))
               ?? (ReferenceEquals(application.MainWindow, window) ? null : application.MainWindow);
    }

    private static bool SetOwner(Window window, Window owner)
    {
        if (!owner.IsVisible || window.IsVisible)
        {
            return false;
        }

        try
        {
            window.Owner = owner;
            return true;
        }
        catch (InvalidOperationException)
        {
            // The owner belongs to another thread or has not been shown.
            return false;
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
