using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Dialogs;

namespace MelsaRa.DiskCommander.WinApp.Licensing;

/// <summary>
/// <para>
/// Central gate for every premium feature: call sites ask here, never read
/// <see cref="Edition"/> directly.
/// </para>
/// <para>
/// Every feature behind the gate is <b>optional</b>: blocking access to it can never stop the
/// app from working.
/// </para>
/// </summary>
internal static class FeatureGate
{
    /// <summary>
    /// Gates a menu command in one line: the upsell dialog shows instead of the feature when
    /// the user is not allowed to use it, otherwise the action runs. Menu visibility must
    /// follow <see cref="IsUnlocked"/> so the dialog only appears through a menu entry.
    /// </summary>
    public static void RunOrPromptUpgrade(PremiumFeature feature, Action action)
    {
        // BlockedInFreeEdition already showed the upgrade dialog, so the action is simply skipped.
        if (BlockedInFreeEdition(feature))
        {
            return;
        }

        action();
    }

    /// <summary>
    /// Returns <c>true</c> when the feature must be blocked in the current edition. As a
    /// side effect it records the hit for the tracker and pops the upgrade dialog (not in
    /// ValnoLio, which stays silently blocked).
    /// </summary>
    public static bool BlockedInFreeEdition(PremiumFeature feature)
    {
        // Once unlocked, nothing is recorded and no dialog is shown.
        if (Edition.HasPremiumFeatures)
        {
            return false;
        }

        // The hit is remembered for the close-time offer regardless of edition, but the
        // upgrade dialog is not shown on ValnoLio.
        UpsellTracker.Record(feature);

        if (!Edition.IsValnoLio)
        {
            OfferUpgrade(feature);
        }

        return true;
    }

    /// <summary>
    /// Side-effect-free unlock check for using a feature, as opposed to
    /// <see cref="BlockedInFreeEdition"/> which records the feature hit and shows the
    /// upgrade dialog. Currently simply <see cref="Edition.HasPremiumFeatures"/>.
    /// </summary>
    public static bool IsUnlocked(PremiumFeature feature) => Edition.HasPremiumFeatures;

    /// <summary>
    /// Replacement for showing the upgrade dialog - production logic is untouched, tests
    /// count the dialogs instead of popping windows.
    /// </summary>
    internal static Action<PremiumFeature?>? UpgradeOfferOverride { get; set; }

    internal static void OfferUpgrade(PremiumFeature? feature)
    {
        // When an override is set, it replaces the dialog entirely; no window is created.
        if (UpgradeOfferOverride is { } offer)
        {
            offer(feature);

            return;
        }

        var dialog = PremiumDialog.Create();
        dialog.ShowDialog();
    }
}
