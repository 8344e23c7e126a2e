using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.UpdateManager.WinApp.UI.Support;

/// <summary>
/// The Windows calls of the main window: files dropped from Explorer (WM_DROPFILES) and the
/// reason shown while the window blocks a shutdown.
/// </summary>
internal static class ShellInterop
{
    [DllImport("ole32.dll")]
    public static extern int RevokeDragDrop(IntPtr hwnd);

    [DllImport("shell32.dll", EntryPoint = "DragAcceptFiles")]
    private static extern void DragAcceptFilesNative(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool accept);

    /// <summary>Registers the window for WM_DROPFILES (or takes it off); the call itself reports nothing.</summary>
    public static bool DragAcceptFiles(IntPtr hwnd, bool accept)
    {
        DragAcceptFilesNative(hwnd, accept);
        return true;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern uint DragQueryFileW(IntPtr hDrop, uint iFile, StringBuilder? lpszFile, uint cch);

    [DllImport("shell32.dll")]
    public static extern void DragFinish(IntPtr hDrop);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, string pwszReason);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);
}

/// <summary>Opens links in the default browser.</summary>
internal static class Browser
{
    /// <summary>Hands the link to the shell; a link no program takes throws.</summary>
    public static bool OpenURI(string url)
    {
        using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return true;
    }
}

/// <summary>Restarts Windows.</summary>
internal static class PowerManager
{
    /// <summary>
    /// Restarts Windows at once through shutdown.exe; <paramref name="force"/> closes programs
    /// without asking them to save.
    /// </summary>
    public static void Restart(bool force)
    {
        var shutdown = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shutdown.exe");
        using var process = Process.Start(new ProcessStartInfo(shutdown, force ? "/r /f /t 0" : "/r /t 0")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("shutdown.exe did not start.");
        process.WaitForExit();
        // shutdown.exe reports a refused restart (no privilege, a shutdown already in progress)
        // through its exit code.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException("shutdown.exe failed with exit code " + process.ExitCode + ".");
        }
    }
}

/// <summary>The window's Ctrl+F for a filter field.</summary>
internal static class FilterControlExtensions
{
    /// <summary>Ctrl+F anywhere in the window moves the focus into the filter field while it is shown.</summary>
    public static void HookCtrlF(this FilterControl filter, Window window)
    {
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(window);
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && filter.IsVisible && filter.IsEnabled)
            {
                e.Handled = true;
                // The filter control itself takes no focus; its text box is its first stop.
                filter.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        };
    }
}
