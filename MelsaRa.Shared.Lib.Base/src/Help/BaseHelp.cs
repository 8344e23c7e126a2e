using System.Windows;
using System.Windows.Interop;
using MelsaRa.Shared.Lib.Base.Online;

namespace MelsaRa.Shared.Lib.Base.Help;

/// <summary>
/// Opens the online help. The application sets <see cref="ShowOnlineHelpCallback"/> to choose
/// the page itself; without it the help id is opened by Go-ID.
/// </summary>
public static class BaseHelp
{
    /// <summary>Called with the help id to show (0: the application picks the page).</summary>
    public static Action<int>? ShowOnlineHelpCallback { get; set; }

    public static void ShowOnlineHelp(int helpID)
    {
        var callback = ShowOnlineHelpCallback;
        if (callback != null)
        {
            callback(helpID);
        }
        else
        {
            GoID.OpenHelpID(helpID);
        }
    }

    /// <summary>
    /// Shows the help for the window with the given handle: the help id of the active
    /// <see cref="BaseHelpWindow"/>, else of the window itself when it is one, else 0.
    /// </summary>
    public static void ShowOnlineHelpWnd(IntPtr hwnd)
    {
        int helpID = 0;
        var active = Application.Current?.Windows.OfType<BaseHelpWindow>().FirstOrDefault(w => w.IsActive);
        if (active != null)
        {
            helpID = active.HelpID;
        }
        else if (hwnd != IntPtr.Zero && HwndSource.FromHwnd(hwnd)?.RootVisual is BaseHelpWindow window)
        {
            helpID = window.HelpID;
        }
        ShowOnlineHelp(helpID);
    }
}
