namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// A column of table-shaped section data (volumes, network adapters, SMART).
/// </summary>
public sealed record SystemReportColumn(string Key);

/// <summary>
/// Table-shaped section data: columns plus rows of values, one entry per column, in row order.
/// </summary>
public sealed record SystemReportTable(
    IReadOnlyList<SystemReportColumn> Columns,
    IReadOnlyList<IReadOnlyList<SystemReportValue>> Rows);
