/*
 * Extension methods that save and restore a WPF window's placement as a string by passing the
 * window's Win32 handle to WindowPlacement.
 */
using System.Windows;
using System.Windows.Interop;
using MelsaRa.Shared.Lib.UI.Support;



namespace MelsaRa.DiskStat.WinApp.Main
{
    public static class MainWindowEx
    {
        public static void SetPlacement(this Window window, string placementList, bool minimizeWindow)
        {
            // A null list means nothing was saved, so the window keeps its current placement.
            if (placementList != null)
            {
                WindowPlacement.SetPlacementList(new WindowInteropHelper(window).Handle, placementList, minimizeWindow);
            }
        }


        public static string GetPlacement(this Window window)
        {
            return WindowPlacement.GetPlacementList(new WindowInteropHelper(window).Handle);
        }
    }
}
