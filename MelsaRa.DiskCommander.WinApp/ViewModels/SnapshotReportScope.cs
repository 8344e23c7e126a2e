namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// What a report covers: every change the comparison found, or only the changes the current filter shows.
/// </summary>
public enum SnapshotReportScope
{
    /// <summary>
    /// CurrentFilter limits the report to changes the active change filter shows.
    /// </summary>
    AllChanges,
    CurrentFilter,
}
