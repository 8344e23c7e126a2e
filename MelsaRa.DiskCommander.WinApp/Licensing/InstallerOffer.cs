using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System.Windows;

namespace MelsaRa.DiskCommander.WinApp.Licensing;

/// <summary>
/// The one-time "this is not installed" notice for a portable free copy that was unlocked by
/// a license on this machine: one dialog explains that the portable copy stays usable while
/// the installed build is the recommended path, and opens the product page on yes. Shown
/// exactly once after an unlock (tracked in the user settings).
/// </summary>
internal static class InstallerOffer
{
    public static void ShowOnceAfterUnlock(Window owner)
    {
        try
        {
            if (!ShouldShow())
            {
                return;
            }

            // Remembered even when declined: the notice is a one-time matter, not a nag.
            SharedConfig.UserSettings.InstallerOfferShown = true;
            SharedConfig.UserSettings.Save();

            if (MessageBoxEx.Show(
                Resources.InstallerOffer_Message,
                Resources.InstallerOffer_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // The product page is the download's home.
                SharedGlobals.OpenProductPage();
            }
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Debug("Installer notice after unlock failed", ex);
        }
    }

    /// <summary>
    /// Show-once flag, Free + unlocked (ValnoLio is excluded defensively) and a portable copy.
    /// </summary>
    private static bool ShouldShow()
    {
        if (SharedConfig.UserSettings.InstallerOfferShown)
        {
            return false;
        }

        // Only the Free edition that is actually unlocked qualifies; an installed copy is filtered
        // out below.
        if (!Edition.IsFree || !Edition.IsPremiumUnlocked || Edition.IsValnoLio)
        {
            return false;
        }

        return SharedConfig.IsRunningPortable;
    }
}
