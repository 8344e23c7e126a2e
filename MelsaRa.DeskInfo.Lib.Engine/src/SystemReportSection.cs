namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// One loaded section: its property groups, optional table, notes, and read stamp. Immutable;
/// built by <see cref="SystemReportSectionBuilder"/>.
/// </summary>
public sealed class SystemReportSection
{
    /// <summary>
    /// Rows beyond this are not added and a <c>SystemReportNote.Truncated</c> note is recorded -
    /// bounds what WMI can inflate.
    /// </summary>
    public const int MaxRows = 10000;

    /// <summary>
    /// Stores the builder's lists directly, so the builder must not be used after Build or this
    /// section would change under its readers.
    /// </summary>
    internal SystemReportSection(SystemReportSectionInfo info,
        IReadOnlyList<SystemReportPropertyGroup> groups,
        SystemReportTable? table,
        IReadOnlyList<SystemReportNote> notes,
        DateTime readAtUtc, TimeSpan duration)
    {
        Info = info;
        Groups = groups;
        Table = table;
        Notes = notes;
        ReadAtUtc = readAtUtc;
        Duration = duration;
    }

    public SystemReportSectionInfo Info { get; }

    public string Id => Info.Id;

    public IReadOnlyList<SystemReportPropertyGroup> Groups { get; }

    /// <summary>The table, or <c>null</c> for a property-shaped section.</summary>
    public SystemReportTable? Table { get; }

    /// <summary>
    /// What had to be decided while reading this section (truncated, saved warning...), in the
    /// order recorded, each at most once.
    /// </summary>
    public IReadOnlyList<SystemReportNote> Notes { get; }

    public DateTime ReadAtUtc { get; }

    public TimeSpan Duration { get; }

    /// <summary>Nothing readable here: excluded from the report.</summary>
    public bool IsEmpty => Table is not null ? Table.Rows.Count == 0
        : Groups.Count == 0 || AllGroupsEmpty();

    private bool AllGroupsEmpty()
    {
        foreach (var group in Groups)
        {
            if (group.Properties.Count > 0) return false;
        }
        return true;
    }
}
