namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// The two export formats the report wizard writes: HTML and CSV.
/// </summary>
public enum SnapshotReportFormat
{
    /// <summary>
    /// The report wizard writes one of these two formats.
    /// </summary>
    Html,
    Csv,
}
