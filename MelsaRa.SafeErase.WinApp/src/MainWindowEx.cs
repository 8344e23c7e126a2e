using MelsaRa.Shared.Lib.UI.Support;
using WinWindows = System.Windows;
using WinInterop = System.Windows.Interop;

namespace MelsaRa.SafeErase.WinApp;

/// <summary>
/// Helpers that save and restore window placement as a string through the window's native handle.
/// </summary>
public static class MainWindowEx
{
    public static void SetPlacement(this WinWindows.Window window, string placementList, bool minimizeWindow)
    {
        // The handle is zero until the window's source has been created, so call this after the
        // window is initialized.
        var handle = new WinInterop.WindowInteropHelper(window).Handle;
        WindowPlacement.SetPlacementList(handle, placementList, minimizeWindow);
    }

    public static string GetPlacement(this WinWindows.Window window)
    {
        var handle = new WinInterop.WindowInteropHelper(window).Handle;
        // An unavailable placement is stored as an empty string rather than null.
        return WindowPlacement.GetPlacementList(handle) ?? string.Empty;
    }
}

/// <summary>
/// Volumes that should be preselected before opening the free-space erase.
/// </summary>
public sealed record FreeSpacePreselection(IReadOnlyList<string> Volumes);

/// <summary>
/// Cleanup tasks that should be preselected before opening Privacy.
/// </summary>
public sealed record PrivacyPreselection(IReadOnlyCollection<Guid> TaskIds);
