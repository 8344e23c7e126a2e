using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.ViewModels;

namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

/// <summary>
/// What the space report says about one folder — a value and an optional size note.
/// </summary>
/// <param name="Title">The column header.</param>
/// <param name="Value">The value.</param>
/// <param name="Note">The size note beneath it.</param>
public sealed record ReportFigure(string Title, string Value, string Note);

/// <summary>
/// One table of the report — a heading, the columns, which columns are numbers, the share
/// of the width each column takes, and the rows.
/// </summary>
public sealed class ReportTable
{
    /// <summary>What the table holds.</summary>
    public string Heading { get; init; } = string.Empty;

    /// <summary>The header texts, left to right.</summary>
    public IReadOnlyList<string> Columns { get; init; } = [];

    /// <summary>
    /// Whether each column holds numbers — empty when the cells are to left-align.
    /// </summary>
    public IReadOnlyList<bool> Numeric { get; init; } = [];

    /// <summary>
    /// The share of the width each column draws — empty when none is given.
    /// </summary>
    public IReadOnlyList<double> Weights { get; init; } = [];

    /// <summary>The rows, each a list of cell texts.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } = [];
}

/// <summary>
/// The space report: its title, the facts in its header, the map of figures, and the tables.
/// </summary>
public sealed class SpaceReport
{
    /// <summary>The heading above the map.</summary>
    public string? MapHeading { get; init; }

    /// <summary>The report's title.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>The header facts, each a label and a value.</summary>
    public IReadOnlyList<(string, string)> Facts { get; init; } = [];

    /// <summary>The figures of the map.</summary>
    public IReadOnlyList<ReportFigure> Map { get; init; } = [];

    /// <summary>The tables, in order.</summary>
    public IReadOnlyList<ReportTable> Tables { get; init; } = [];
}

/// <summary>
/// The passes the space report's header lines name, and when.
/// </summary>
/// <param name="AnalysisFinished">When the analysis finished.</param>
/// <param name="Duplicates">A phrase naming the duplicate scan, or null.</param>
public sealed record SpaceReportPasses(DateTimeOffset? AnalysisFinished, string? Duplicates);
