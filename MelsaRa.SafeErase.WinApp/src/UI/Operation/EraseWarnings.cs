using System.Windows;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

/// <summary>The checks and the warning every erase start passes.</summary>
public static class EraseWarnings
{
    /// <summary>False (after telling the user) while another erasure of this or another SafeErase process runs.</summary>
    public static bool MayStartErase()
    {
        if (!Controller.IsRunInProgress)
        {
            return true;
        }

        MessageBoxEx.Show(Strings.Op_RunningStartRefused, SharedGlobals.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning, false);
        return false;
    }

    /// <summary>The last warning before the queued tasks run; true when the user goes on.</summary>
    public static bool Show()
    {
        return MessageBoxEx.Show(Strings.Confirm_Erase,
            SharedGlobals.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Warning, false) == MessageBoxResult.Yes;
    }
}
