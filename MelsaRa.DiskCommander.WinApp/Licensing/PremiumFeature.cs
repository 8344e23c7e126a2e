namespace MelsaRa.DiskCommander.WinApp.Licensing;

/// <summary>
/// Central list of Premium features for the Professional edition.
/// Every feature that is available only in the Premium version of Disk Commander
/// must have an entry here. This is the single place that defines the feature list.
/// </summary>
internal enum PremiumFeature
{
    /// <summary>
    /// Saving and loading analysis snapshots (save the current analysis result to disk
    /// as a compressed, password-protected ZIP-XML and reload it later).
    /// </summary>
    Snapshots = 0,
    /// <summary>
    /// Numbers are explicit. A new feature takes the next free number, so existing members keep
    /// their values.
    /// </summary>
    FileChangeLog = 1,
    UsedSpaceStatistics = 2,
    OpenFiles = 3,
    DiskImageAnalysis = 4,
    NetworkDriveAnalysis = 5,
    ViewModes = 6,
    DuplicateAutomation = 7,
    PdfReports = 8,
    RememberDrives = 9,
    RemoteStorage = 10,
    SecurityExplorer = 11
}
