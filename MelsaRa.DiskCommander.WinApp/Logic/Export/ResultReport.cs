/*
 * Holds one finished result for export as init-only properties: heading texts, parameter lines,
 * column names, rows of string cells and per-column numeric flags. Every property except Finished
 * defaults to empty rather than null.
 */
namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

public sealed class ResultReport
{
    public string Title { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;

    public string Location { get; init; } = string.Empty;

    public DateTimeOffset? Finished { get; init; }

    public IReadOnlyList<string> Parameters { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } = Array.Empty<IReadOnlyList<string>>();

    public IReadOnlyList<bool> NumericColumns { get; init; } = Array.Empty<bool>();

    /// <summary>
    /// This count is stored apart from Rows and is never checked against Rows.Count.
    /// </summary>
    public int TotalRowCount { get; init; }
}
