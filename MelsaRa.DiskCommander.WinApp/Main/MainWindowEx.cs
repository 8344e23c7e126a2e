/*
 * Extension methods that save and restore a WPF window's placement as a string by handing the
 * window's native handle to WindowPlacement; a null string leaves the window where it is.
 */
using System.Windows;
using System.Windows.Interop;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskCommander.WinApp.Main;

public static class MainWindowEx
{
    public static void SetPlacement(this Window window, string? placementList, bool minimizeWindow) {
        if (placementList != null) {
            WindowPlacement.SetPlacementList(new WindowInteropHelper(window).Handle, placementList, minimizeWindow);
        }
    }

    public static string GetPlacement(this Window window) {
        return WindowPlacement.GetPlacementList(new WindowInteropHelper(window).Handle);
    }
}
