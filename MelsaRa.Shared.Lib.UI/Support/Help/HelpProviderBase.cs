using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using MelsaRa.Shared.Lib.Base.Help;

namespace MelsaRa.Shared.Lib.UI.Support.Help;

/// <summary>
/// Opens the online help for what the user is working in. The application sets
/// <see cref="ShowOnlineHelpCallback"/> to open a help page by its id.
/// </summary>
public static class HelpProviderBase
{
    /// <summary>Opens the help page with the id (shared with <see cref="BaseHelp"/>).</summary>
    public static Action<int>? ShowOnlineHelpCallback
    {
        get => BaseHelp.ShowOnlineHelpCallback;
        set => BaseHelp.ShowOnlineHelpCallback = value;
    }

    /// <summary>
    /// Shows the help for the window with the handle: the <see cref="HelpProvider"/> id of the
    /// focused element or its nearest parent that has one; without such an id, the window's own
    /// help page.
    /// </summary>
    public static void ShowOnlineHelpWnd(IntPtr hwnd)
    {
        int helpID = Keyboard.FocusedElement is DependencyObject focused ? HelpProvider.GetHelpID(focused) : 0;
        if (helpID == 0 && hwnd != IntPtr.Zero && HwndSource.FromHwnd(hwnd)?.RootVisual is DependencyObject root)
        {
            helpID = HelpProvider.GetHelpID(root);
        }

        if (helpID != 0)
        {
            BaseHelp.ShowOnlineHelp(helpID);
        }
        else
        {
            BaseHelp.ShowOnlineHelpWnd(hwnd);
        }
    }
}
