using MelsaRa.DiskCommander.WinApp.Properties;

namespace MelsaRa.DiskCommander.WinApp.Licensing;

/// <summary>
/// Localized display names for <see cref="PremiumFeature"/>, shared by the upgrade dialogs.
/// Every name reuses an existing string (menu commands, tab headers) so the wording stays
/// identical wherever the feature is mentioned.
/// </summary>
internal static class PremiumFeatureNames
{
    /// <summary>
    /// Unmapped values yield an empty string, which UpgradeOffer treats as "show no offer".
    /// </summary>
    public static string DisplayName(PremiumFeature feature) => feature switch
    {
        PremiumFeature.Snapshots => Resources.Nav_Snapshots,
        PremiumFeature.FileChangeLog => Resources.TabItem_FileChangeLog,
        PremiumFeature.UsedSpaceStatistics => Resources.TabItem_UsedSpaceStats,
        PremiumFeature.OpenFiles => Resources.TabItem_OpenFiles,
        PremiumFeature.DiskImageAnalysis => Resources.PremiumFeature_DiskImageAnalysis,
        PremiumFeature.NetworkDriveAnalysis => Resources.PremiumFeature_NetworkDriveAnalysis,
        PremiumFeature.ViewModes => Resources.PremiumFeature_ViewModes,
        PremiumFeature.DuplicateAutomation => Resources.PremiumFeature_DuplicateAutomation,
        PremiumFeature.PdfReports => Resources.PremiumFeature_PdfReports,
        PremiumFeature.RememberDrives => Resources.PremiumFeature_RememberDrives,
        PremiumFeature.RemoteStorage => Resources.PremiumFeature_RemoteStorage,
        _ => string.Empty,
    };
}
