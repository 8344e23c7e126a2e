namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

/// <summary>Output formats of the report export (CLI: --report-format).</summary>
public enum ReportFormat
{
    /// <summary>Full analysis report, self-contained HTML (default).</summary>
    Html,

    /// <summary>Same report as PDF, rendered by the shared LibUI renderer.</summary>
    Pdf,

    /// <summary>Plain file list as CSV (delimiter configurable).</summary>
    Csv,
}
