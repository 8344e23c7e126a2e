using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System.Windows;

namespace MelsaRa.DiskCommander.WinApp.Licensing;

/// <summary>
/// The close-time upgrade offer: when the Free edition hit a premium feature while running,
/// one friendly note is shown before shutdown, at most once per rolling interval and with a
/// "Don't show again" opt-out.
/// </summary>
internal static class UpgradeOffer
{
    /// <summary>
    /// Rolling interval between close-time offers; with a last showing 13 days ago nothing is
    /// shown, at 14 days it is shown again.
    /// </summary>
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromDays(14);

    /// <summary>
    /// Shows the offer when eligible and remembers the outcome. Never throws - a failing
    /// note must not be able to stop the shutdown path.
    /// </summary>
    public static void ShowIfEarned(Window? owner)
    {
        try
        {
            if (!ShouldShow())
            {
                return;
            }

            // Only the first ranked hit is named in the offer.
            var hits = UpsellTracker.Ranked;
            if (hits.Count == 0)
            {
                return;
            }

            var name = PremiumFeatureNames.DisplayName(hits[0]);
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            // Tests replace the contextual dialog with a one-shot observer, same as the
            // per-feature upsell dialog, so the close path never pops a window under them.
            if (FeatureGate.UpgradeOfferOverride is { } offerOverride)
            {
                // The override path skips Remember, so a test run never writes user settings.
                offerOverride(hits[0]);

                return;
            }

            var dialog =
                Dialogs.PremiumDialog.CreateCloseTimeOffer(name);

            dialog.Owner = owner;
            dialog.ShowDialog();

            // Recorded only after the dialog closes, so a failed dialog leaves the interval
            // untouched.
            Remember(dialog.DoNotShowAgain);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Debug("Close-time upgrade offer failed", ex);
        }
    }

    private static bool ShouldShow()
    {
        // ValnoLio is blocked silently at the gate, so it never gets the close-time offer either.
        if (Edition.HasPremiumFeatures || Edition.IsValnoLio)
        {
            return false;
        }

        if (SharedConfig.UserSettings.DoNotShowUpgradeOffer)
        {
            return false;
        }

        if (!UpsellTracker.HasHits)
        {
            return false;
        }

        return IsOutsideMinimumInterval(
            SharedConfig.UserSettings.LastUpgradeOfferUtc, DateTime.UtcNow);
    }

    /// <summary>
    /// Pure interval check, extracted for tests: a never-shown offer or one whose marker
    /// lies in the future (clock manipulation) is always eligible.
    /// </summary>
    internal static bool IsOutsideMinimumInterval(DateTime lastShownUtc, DateTime nowUtc)
    {
        // default(DateTime) stands for "never shown".
        if (lastShownUtc == default)
        {
            return true;
        }

        if (lastShownUtc > nowUtc)
        {
            // Clock went backwards - do not suppress the offer forever.
            return true;
        }

        return nowUtc - lastShownUtc >= MinimumInterval;
    }

    private static void Remember(bool doNotShowAgain)
    {
        // Stamped on every showing, declined or not, which starts the next interval.
        SharedConfig.UserSettings.LastUpgradeOfferUtc = DateTime.UtcNow;

        if (doNotShowAgain)
        {
            SharedConfig.UserSettings.DoNotShowUpgradeOffer = true;
        }

        SharedConfig.UserSettings.Save();
    }
}
