using System;
using System.Collections.Generic;
using System.Management;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// A WMI column shape: which property to read via <see cref="WmiQuery.ToValue"/> (Kind-driven mapping) plus optional <see cref="SystemReportValueFlags"/>
/// applied to the produced value.
/// </summary>
/// <param name="Key">Column name (for tables and JSON keys).</param>
/// <param name="Property">WMI property name on the queried object.</param>
/// <param name="Kind">How <see cref="WmiQuery.ToValue"/> converts the raw value.</param>
/// <param name="Flags">Flags applied to the produced value.</param>
internal sealed record WmiColumn(
    string Key,
    string Property,
    SystemReportValueKind Kind = SystemReportValueKind.Text,
    SystemReportValueFlags Flags = SystemReportValueFlags.None)
{
    /// <summary>
    /// Value extractor for this column: when unset, the Kind-driven <c>WmiQuery.Get(obj, Property)</c> -&gt; <see cref="WmiQuery.ToValue"/> is used.
    /// </summary>
    public Func<ManagementBaseObject, SystemReportValue>? Read { get; init; }

    /// <summary>WMI properties this column consumes, including the <see cref="Property"/> it reads by default; for column sets that narrow a query to the properties actually consumed.</summary>
    public IReadOnlyList<string>? ReadProperties { get; init; }

    /// <summary>
    /// An empty value never gets the column's Flags, so a missing property stays plainly empty in
    /// the output.
    /// </summary>
    public SystemReportValue GetValue(ManagementBaseObject obj)
    {
        // A custom Read replaces the Kind-based conversion entirely, so Kind has no effect for
        // such columns.
        SystemReportValue value = Read?.Invoke(obj) ?? WmiQuery.ToValue(WmiQuery.Get(obj, Property), Kind);
        // Column flags are ORed in and never clear flags the value already has.
        return value.IsEmpty || Flags == SystemReportValueFlags.None ? value : value with { Flags = value.Flags | Flags };
    }
}
