namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// One report cell/value: a raw value plus the kind that tells the presentation layer how to
/// format it. The presentation layer (not this module, not a provider) turns kind + raw value +
/// the app's display options into text.
/// </summary>
public readonly record struct SystemReportValue(
    object? Raw,
    SystemReportValueKind Kind,
    SystemReportValueFlags Flags = SystemReportValueFlags.None)
{
    /// <summary>Nothing to show: provider returned no value for this field.</summary>
    public static readonly SystemReportValue Empty = new(null, SystemReportValueKind.Empty);

    public bool IsEmpty => Kind == SystemReportValueKind.Empty;

    public bool IsSensitive => (Flags & SystemReportValueFlags.Sensitive) != 0;

    public bool IsWarning => (Flags & SystemReportValueFlags.Warning) != 0;

    /// <summary>
    /// Empty values never take flags, so Empty stays equal to the shared Empty instance.
    /// </summary>
    public SystemReportValue AsSensitive() =>
        IsEmpty ? this : this with { Flags = Flags | SystemReportValueFlags.Sensitive };

    public SystemReportValue AsWarning(bool warning = true) =>
        warning && !IsEmpty ? this with { Flags = Flags | SystemReportValueFlags.Warning } : this;

    public static SystemReportValue Text(string? value)
    {
        var text = value?.Trim();
        // Whitespace-only text trims to empty and becomes Empty, so AddIfPresent drops it.
        return string.IsNullOrEmpty(text) ? Empty : new SystemReportValue(text, SystemReportValueKind.Text);
    }

    public static SystemReportValue Integer(long? value) =>
        value is null ? Empty : new SystemReportValue(value.Value, SystemReportValueKind.Integer);

    public static SystemReportValue Bytes(ulong? value) =>
        value is null ? Empty : new SystemReportValue(value.Value, SystemReportValueKind.Bytes);

    /// <summary>
    /// Zero or negative clock speeds are treated as not reported and give Empty, unlike Integer,
    /// which keeps 0.
    /// </summary>
    public static SystemReportValue MegaHertz(long? value) =>
        value is null || value <= 0 ? Empty : new SystemReportValue(value.Value, SystemReportValueKind.MegaHertz);

    public static SystemReportValue BitsPerSecond(long? value) =>
        value is null || value <= 0 ? Empty : new SystemReportValue(value.Value, SystemReportValueKind.BitsPerSecond);

    public static SystemReportValue Boolean(bool? value) =>
        value is null ? Empty : new SystemReportValue(value.Value, SystemReportValueKind.Boolean);

    public static SystemReportValue DateTime(System.DateTime? value) =>
        value is null || value.Value == default ? Empty
            : new SystemReportValue(value.Value, SystemReportValueKind.DateTime);

    public static SystemReportValue Date(System.DateTime? value) =>
        value is null || value.Value == default ? Empty
            : new SystemReportValue(value.Value.Date, SystemReportValueKind.Date);

    public static SystemReportValue Duration(TimeSpan? value) =>
        value is null ? Empty : new SystemReportValue(value.Value, SystemReportValueKind.Duration);

    /// <summary>
    /// The enum member itself; the presentation layer formats it, so the enum must stay a named
    /// enum - not flatten to int or bool.
    /// </summary>
    public static SystemReportValue Enum<TEnum>(TEnum value) where TEnum : struct, System.Enum =>
        new(value, SystemReportValueKind.Enum);

    /// <summary>
    /// As <see cref="Enum{TEnum}(TEnum)"/> for a nullable - <c>null</c> (WMI's missing
    /// property) is <see cref="Empty"/>, not the enum's zero member.
    /// </summary>
    public static SystemReportValue Enum<TEnum>(TEnum? value) where TEnum : struct, System.Enum =>
        value is null ? Empty : new SystemReportValue(value.Value, SystemReportValueKind.Enum);

    /// <summary>Several members of one enum (e.g. ExtendedProcessorFeatures).</summary>
    public static SystemReportValue EnumList<TEnum>(IReadOnlyList<TEnum>? values)
        where TEnum : struct, System.Enum =>
        values is null ? Empty : new SystemReportValue(values, SystemReportValueKind.EnumList);
    /// <summary>A .NET version (assembly/runtime versions).</summary>
    public static SystemReportValue Version(System.Version? value) =>
        value is null ? Empty : new SystemReportValue(value, SystemReportValueKind.Version);

    /// <summary>A percentage (0..100), e.g. battery health or encryption progress.</summary>
    public static SystemReportValue Percent(double? value) =>
        value is null || double.IsNaN(value.Value) ? Empty
            : new SystemReportValue(value.Value, SystemReportValueKind.Percent);

    /// <summary>A multiple-choice cell rendered one item per line (installed language packs).</summary>
    public static SystemReportValue TextList(IEnumerable<string>? values)
    {
        if (values is null) return Empty;
        List<string> items = [];
        foreach (var value in values)
        {
            var trimmed = value?.Trim();
            // Null and blank items are dropped after trimming; if none remain the whole value is
            // Empty.
            if (!string.IsNullOrEmpty(trimmed)) items.Add(trimmed);
        }
        return items.Count == 0 ? Empty
            : new SystemReportValue(items, SystemReportValueKind.TextList);
    }

    /// <summary>Hex/FourCC for codes (vendor ids, capacity models).</summary>
    public static SystemReportValue Hex(long? value) =>
        value is null ? Empty : new SystemReportValue(value.Value, SystemReportValueKind.Hex);

    /// <summary>A culture/language name (<c>en-US</c>) the presentation layer renders as its
    /// display name, "English (United States)".</summary>
    public static SystemReportValue Culture(string? name) =>
        string.IsNullOrEmpty(name) ? Empty : new SystemReportValue(name, SystemReportValueKind.Culture);

    /// <summary>A time zone id (<c>W. Europe Standard Time</c>) the presentation layer renders as
    /// its display name, "(UTC+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna".</summary>
    public static SystemReportValue TimeZone(string? id) =>
        string.IsNullOrEmpty(id) ? Empty : new SystemReportValue(id, SystemReportValueKind.TimeZone);

}
