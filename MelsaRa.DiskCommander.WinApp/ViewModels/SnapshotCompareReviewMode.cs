namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// The two result-area modes: the summary and the change list.
/// </summary>
public enum SnapshotCompareReviewMode
{
    /// <summary>
    /// Summary shows totals; Details shows the change list.
    /// </summary>
    Summary,
    Details,
}
