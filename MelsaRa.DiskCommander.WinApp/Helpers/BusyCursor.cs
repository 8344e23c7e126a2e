using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

/// <summary>Shows the wait cursor until the UI thread has nothing left to do.</summary>
internal static class BusyCursor
{
    public static void UntilIdle()
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || Mouse.OverrideCursor == Cursors.Wait)
            return;
        Mouse.OverrideCursor = Cursors.Wait;
        dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => Mouse.OverrideCursor = null);
    }
}
