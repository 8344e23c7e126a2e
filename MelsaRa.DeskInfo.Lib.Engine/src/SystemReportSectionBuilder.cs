namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Accumulates one section, structure enforced by the API: a section is either a property
/// list (<see cref="Add"/>, ordered) or a table (<see cref="Columns"/> then
/// <see cref="Row"/>) - mixing throws.
/// </summary>
/// <remarks>
/// Not thread-safe: one builder per read, used from its own task.
/// </remarks>
internal sealed class SystemReportSectionBuilder
{
    private readonly List<SystemReportPropertyGroup> _groups = [];
    private List<SystemReportProperty>? _currentProperties;

    private List<SystemReportColumn>? _columns;
    private List<IReadOnlyList<SystemReportValue>>? _rows;

    private readonly List<SystemReportNote> _notes = [];

    public SystemReportSectionBuilder(SystemReportSectionInfo info)
    {
        Info = info;
    }

    public SystemReportSectionInfo Info { get; }

    public bool HasTable => _columns is not null;

    /// <summary>The table rows added so far (0 for a property-shaped section).</summary>
    public int RowCount => _rows?.Count ?? 0;

    /// <summary>Starts a titled property group; properties added after go in it.</summary>
    public SystemReportSectionBuilder Group(string title) => StartGroup(title, null);

    /// <summary>
    /// Starts a group localized by <paramref name="titleKey"/> (resolved by the presentation
    /// layer) - the section's own labels.
    /// </summary>
    public SystemReportSectionBuilder GroupByKey(string titleKey) => StartGroup(null, titleKey);

    private SystemReportSectionBuilder StartGroup(string? title, string? titleKey)
    {
        EnsureNoTable();
        _currentProperties = [];
        // The group holds the same list that later Add calls fill, so properties appear in it
        // without re-adding the group.
        _groups.Add(new SystemReportPropertyGroup(title?.Trim(), _currentProperties, titleKey));
        return this;
    }

    public SystemReportSectionBuilder Add(string key, SystemReportValue value)
    {
        EnsureNoTable();
        // A property added before any Group call goes into an untitled group, created once and
        // reused by later adds.
        if (_currentProperties is null) StartGroup(null, null);
        _currentProperties!.Add(new SystemReportProperty(key, value));
        return this;
    }

    public SystemReportSectionBuilder Add(string key, string text) => Add(key, SystemReportValue.Text(text));

    /// <summary>A property only when the value is not <see cref="SystemReportValue.Empty"/>.</summary>
    public SystemReportSectionBuilder AddIfPresent(string key, SystemReportValue value)
    {
        if (!value.IsEmpty) Add(key, value);
        return this;
    }

    /// <summary>
    /// Declares the table shape; must be called once before any <see cref="Row"/>, and after it
    /// further <see cref="Add"/> calls throw.
    /// </summary>
    public SystemReportSectionBuilder Columns(params string[] keys)
    {
        // Throws once any group exists, even an empty one, keeping a section to a single shape.
        if (_groups.Count > 0)
            throw new InvalidOperationException($"Section {Info.Id} already has properties.");
        _columns = new List<SystemReportColumn>(keys.Length);
        foreach (var key in keys) _columns.Add(new SystemReportColumn(key));
        _rows = [];
        return this;
    }

    /// <summary>Adds one row; past <see cref="SystemReportSection.MaxRows"/> it is skipped and a
    /// <c>SystemReportNote.Truncated</c> note recorded. The cell count must match the columns.</summary>
    public bool Row(params SystemReportValue[] cells)
    {
        if (_columns is null || _rows is null)
            throw new InvalidOperationException($"Section {Info.Id} has no columns.");
        // A short or long row would misalign cells under columns, so it is rejected outright
        // rather than padded.
        if (cells.Length != _columns.Count)
            throw new ArgumentException(
                $"Section {Info.Id}: expected {_columns.Count} cells, got {cells.Length}.", nameof(cells));

        // Row 10000 is still kept; from row 10001 on, each extra row is dropped and reports false,
        // and the Truncated note is stored only once.
        if (_rows.Count >= SystemReportSection.MaxRows)
        {
            Note(SystemReportNote.Truncated);
            return false;
        }

        _rows.Add(cells);
        return true;
    }

    /// <summary>
    /// Sorts the table rows by one column: typed cells compare by value (numbers numerically,
    /// dates chronologically, percents by their fraction), text cells case-insensitively.
    /// Stable: rows that compare equal keep their read order, and the sort falls back to text
    /// when cells of one column turn out to hold different types.
    /// </summary>
    public void SortRows(int columnIndex = 0)
    {
        if (_rows is null) return;

        // Sorts a copy because the comparer's index map is built from _rows, and _rows is then
        // refilled in sorted order.
        var sorted = new List<IReadOnlyList<SystemReportValue>>(_rows);
        // Row identity, not position, carries the tie-break: the comparer indexes rows by
        // reference before sorting, so equal rows keep their read order even though List.Sort is
        // unstable.
        sorted.Sort(new RowComparer(columnIndex, _rows));
        _rows.Clear();
        _rows.AddRange(sorted);
    }

    /// <summary>Compares two table rows by one column; the read position breaks every tie, so
    /// the sort is stable.</summary>
    private sealed class RowComparer : IComparer<IReadOnlyList<SystemReportValue>>
    {
        private readonly int _column;
        private readonly Dictionary<IReadOnlyList<SystemReportValue>, int> _originalIndex =
            new(ReferenceEqualityComparer.Instance);
        // Chosen once for the whole column: typed only when every non-empty cell holds the same
        // comparable, non-string type; otherwise every pair compares as text.
        private readonly bool _typed;

        public RowComparer(int column, List<IReadOnlyList<SystemReportValue>> rows)
        {
            _column = column;
            for (var index = 0; index < rows.Count; index++) _originalIndex[rows[index]] = index;
            _typed = rows.Count > 1;
            Type? type = null;
            for (var index = 0; _typed && index < rows.Count; index++)
            {
                var raw = rows[index][column].Raw;
                if (raw is not null && (raw is not IComparable || raw is string || (type ??= raw.GetType()) != raw.GetType()))
                    _typed = false;
            }
        }

        public int Compare(IReadOnlyList<SystemReportValue>? x, IReadOnlyList<SystemReportValue>? y)
        {
            if (ReferenceEquals(x, y)) return 0;

            // Null rows and a column index past the row's cell count are not handled; the row
            // cell-count check in Row is what keeps the index in range.
            var a = x![_column];
            var b = y![_column];
            var result = _typed
                ? CompareCell(a, b)
                : string.Compare(a.Raw?.ToString(), b.Raw?.ToString(), StringComparison.CurrentCultureIgnoreCase);
            if (result == 0) result = _originalIndex[x].CompareTo(_originalIndex[y]);
            return result;
        }

        private static int CompareCell(SystemReportValue a, SystemReportValue b)
        {
            // Typed comparison only when both raws have the same runtime type; for example a long
            // against a ulong, or any string, falls back to culture-aware case-insensitive text,
            // and a null raw sorts as null text.
            if (a.Raw is IComparable comparable && b.Raw is not null
                && a.Raw.GetType() == b.Raw.GetType() && a.Raw is not string)
            {
                return comparable.CompareTo(b.Raw);
            }
            return string.Compare(a.Raw?.ToString(), b.Raw?.ToString(), StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>Records a note once (duplicates ignored).</summary>
    public void Note(SystemReportNote note)
    {
        // Notes compare by equality, so repeated Truncated notes from many dropped rows collapse
        // to one entry.
        if (!_notes.Contains(note)) _notes.Add(note);
    }

    public SystemReportSection Build(DateTime readAtUtc, TimeSpan duration)
    {
        // _rows is always set together with _columns in Columns, so it is non-null whenever a
        // table is built.
        SystemReportTable? table = _columns is null ? null : new SystemReportTable(_columns, _rows!);
        return new SystemReportSection(Info, _groups, table, _notes, readAtUtc, duration);
    }

    private void EnsureNoTable()
    {
        if (_columns is not null)
            throw new InvalidOperationException($"Section {Info.Id} is a table.");
    }
}
