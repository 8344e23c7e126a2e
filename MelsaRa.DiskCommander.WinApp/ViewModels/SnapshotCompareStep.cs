namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// The compare pages: the library, the comparing page, the compare result and the report page.
/// </summary>
public enum SnapshotCompareStep
{
    /// <summary>
    /// Compare pages in the order the user reaches them.
    /// </summary>
    Library,
    Comparing,
    Review,
    Report,
}
