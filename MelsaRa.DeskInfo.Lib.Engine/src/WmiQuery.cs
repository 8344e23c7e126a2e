using System.Globalization;
using System.Management;
using System.Text;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Runs WMI queries for the system report sections and turns the results
/// into report values.
/// </summary>
internal static partial class WmiQuery {

    public const string CimV2 = @"root\CIMV2";

    /// <summary>
    /// Default time limit for a query series.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Numeric failure codes WMI puts back on a query.
    /// </summary>
    private const int WbemInvalidNamespace = unchecked((int)0x8004100E);
    private const int WbemInvalidClass = unchecked((int)0x80041010);
    private const int WbemNotFound = unchecked((int)0x80041002);
    private const int WbemAccessDenied = unchecked((int)0x80041003);

    /// <summary>
    /// Tidies up how a section ended when {WmiQuery.ReadTable} or
    /// {WmiQuery.ReadGroups} did not succeed. A section that did succeed
    /// needs no post-processing.
    /// </summary>
    public static void Apply(SystemReportSectionBuilder builder, WmiQueryResult result) {
        // Only the three failure results add a note, one each; any other result leaves the section
        // untouched.
        switch (result) {
            case WmiQueryResult.NotAvailable:
                builder.Note(SystemReportNote.NotAvailable);
                break;
            case WmiQueryResult.AccessDenied:
                builder.Note(SystemReportNote.RequiresAdministrator);
                break;
            case WmiQueryResult.Failed:
                builder.Note(SystemReportNote.ReadFailed);
                break;
        }
    }

    /// <summary>
    /// Runs one query per row, the columns being the entries in
    /// <paramref name="columns"/>, and copies the results into the section.
    /// </summary>
    public static WmiQueryResult ReadTable(
        SystemReportContext context, SystemReportSectionBuilder builder,
        string scope, string className, IReadOnlyList<WmiColumn> columns,
        CancellationToken cancellationToken,
        string where = null, int sortColumn = 0) {

        // The column keys double as the section's column headers, in column order, so values[i]
        // below lines up with header i.
        var properties = new string[columns.Count];

        for (var i = 0; i < columns.Count; i++) {
            properties[i] = columns[i].Key;
        }

        builder.Columns(properties);

        // Once builder.Row returns false the remaining instances are still enumerated but ignored.
        // The flag stops rows being added, not the query.
        var more = true;
        var result = ForEach(scope, BuildQuery(className, columns, where), obj => {

            if (!more) {
                return;
            }

            var values = new SystemReportValue[columns.Count];

            for (var i = 0; i < columns.Count; i++) {
                values[i] = columns[i].GetValue(obj);
            }

            more = builder.Row(values);

        }, context.Log, cancellationToken);

        // A negative sortColumn keeps the order WMI returned; the default 0 sorts by the first
        // column.
        if (sortColumn >= 0) {
            builder.SortRows(sortColumn);
        }

        // Runs after sorting, so rows read before a failure are kept and the failure note is added
        // after them.
        Apply(builder, result);
        return result;
    }

    /// <summary>
    /// Runs one query per instance, grouping by <paramref name="titleProperty"/>.
    /// </summary>
    public static WmiQueryResult ReadGroups(
        SystemReportContext context, SystemReportSectionBuilder builder,
        string scope, string className, string titleProperty,
        IReadOnlyList<WmiColumn> properties,
        CancellationToken cancellationToken,
        string where = null) {

        var instances = new List<(string Title, SystemReportValue[] Values)>();
        // The copy leaves the caller's list unchanged. The title column is added only so
        // BuildQuery selects titleProperty; values stay sized to properties.Count, so the title is
        // never written as a value.
        var queryColumns = new List<WmiColumn>(properties) {

            new("_Title", titleProperty, SystemReportValueKind.Text)

        };

        var result = ForEach(scope, BuildQuery(className, queryColumns, where), obj => {

            var values = new SystemReportValue[properties.Count];

            for (var i = 0; i < properties.Count; i++) {
                values[i] = properties[i].GetValue(obj);
            }

            // A missing or blank title is null, and null sorts before every other title.
            instances.Add((GetString(obj, titleProperty), values));

        }, context.Log, cancellationToken);

        /* WMI takes no ORDER BY, so sort before writing the rows. */
        instances.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase));

        foreach (var instance in instances) {

            // A single instance gets no group heading; with two or more, each group is headed by
            // its title.
            builder.Group(instances.Count > 1 ? instance.Title : null);

            for (var i = 0; i < properties.Count; i++) {
                builder.Add(properties[i].Key, instance.Values[i]);
            }
        }

        Apply(builder, result);
        return result;
    }

    /* Selects only the properties the columns read, falling back to * when
     * some column reads through a callback without naming its properties. */
    private static string BuildQuery(string className, IReadOnlyList<WmiColumn> columns, string where) {
        // Case-insensitive, so a property read by several columns is selected once. The set's
        // order is not fixed, so the SELECT list order can vary.
        var properties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var column in columns) {
            if (column.Read is null) {
                properties.Add(column.Property);
            }
            else if (column.ReadProperties is not null) {
                properties.UnionWith(column.ReadProperties);
            }
            else {
                // A single callback column with no declared properties forces SELECT *. Clearing
                // the set makes Count 0, which is also what an empty column list gives.
                properties.Clear();
                break;
            }
        }

        var sb = new StringBuilder("SELECT ");
        sb.Append(properties.Count == 0 ? "*" : string.Join(",", properties));
        sb.Append(" FROM ").Append(className);

        // The filter is appended as given, so the caller must pass valid WQL.
        if (!string.IsNullOrEmpty(where)) {
            sb.Append(" WHERE ").Append(where);
        }

        return sb.ToString();
    }

    /* Reads through the indexer; a property WMI can't resolve yields null. */
    public static object Get(ManagementBaseObject obj, string property) {
        // Reading a property that is not in the SELECT list throws here. Catching it gives an
        // empty cell instead of aborting the whole query.
        try {
            return obj[property];
        }
        catch (ManagementException) {
            return null;
        }
    }

    public static string GetString(ManagementBaseObject obj, string property) {
        // Whitespace-only values become null, the same as missing ones.
        var value = Get(obj, property)?.ToString()?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public static long? GetInt64(ManagementBaseObject obj, string property) {
        return ToInt64(Get(obj, property));
    }

    public static ulong? GetUInt64(ManagementBaseObject obj, string property) {
        return ToUInt64(Get(obj, property));
    }

    public static bool? GetBoolean(ManagementBaseObject obj, string property) {
        // Only a real bool counts; a string such as "True" gives null.
        return Get(obj, property) is bool value ? value : null;
    }

    public static DateTime? GetDateTime(ManagementBaseObject obj, string property) {
        return ToDateTime(Get(obj, property));
    }

    public static IReadOnlyList<long> GetInt64Array(ManagementBaseObject obj, string property) {

        if (Get(obj, property) is not Array items) {
            return null;
        }

        // Elements that don't convert are dropped, so the list can be shorter than the array. A
        // non-array value gives null, and an empty array gives an empty list.
        var values = new List<long>(items.Length);

        foreach (var item in items) {

            var value = ToInt64(item);

            if (value is not null) {
                values.Add(value.Value);
            }
        }

        return values;
    }

    public static IReadOnlyList<string> GetStringArray(ManagementBaseObject obj, string property) {

        if (Get(obj, property) is not Array items) {
            return null;
        }

        var values = new List<string>(items.Length);

        foreach (var item in items) {

            // Null and blank elements are dropped.
            var value = item?.ToString()?.Trim();

            if (!string.IsNullOrEmpty(value)) {
                values.Add(value);
            }
        }

        return values;
    }

    /// <summary>
    /// Converts a raw WMI value to a <c>long</c>, or null when it doesn't
    /// convert or doesn't fit.
    /// </summary>
    public static long? ToInt64(object raw) {

        try {
            switch (raw) {
                case null:
                    return null;
                case long value:
                    return value;
                case ulong value:
                    // Values above long.MaxValue give null instead of wrapping negative. For
                    // example, 18446744073709551615 gives null.
                    return value <= long.MaxValue ? (long)value : null;
                case string value:
                    // Integer style allows surrounding whitespace and a sign but no decimal point,
                    // so "1.5" gives null.
                    return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
                case IConvertible convertible:
                    // A double is rounded to the nearest integer here; out-of-range values throw
                    // OverflowException and end as null.
                    return convertible.ToInt64(CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) {
            return null;
        }
    }

    public static ulong? ToUInt64(object raw) {

        try {
            switch (raw) {
                case null:
                    return null;
                case ulong value:
                    return value;
                case long value:
                    // Negative values give null instead of wrapping.
                    return value >= 0 ? (ulong)value : null;
                case string value:
                    return ulong.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
                case IConvertible convertible:
                    // A negative int throws OverflowException here, which also ends as null.
                    return convertible.ToUInt64(CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) {
            return null;
        }
    }

    /// <summary>
    /// WMI datetimes are CIM_DATETIME strings (yyyyMMddHHmmss.ffffff+UUU),
    /// which <c>ManagementDateTimeConverter</c> already knows how to parse.
    /// All-zero dates mean "not available".
    /// </summary>
    public static DateTime? ToDateTime(object raw) {

        if (raw is DateTime value) {
            return value;
        }

        // Under 14 characters the string cannot hold yyyyMMddHHmmss. Only the first eight digits
        // are checked for zeros, so a zero date counts as missing whatever its time part says.
        if (raw is not string text || text.Length < 14 || text.StartsWith("00000000", StringComparison.Ordinal)) {
            return null;
        }

        try {
            return ManagementDateTimeConverter.ToDateTime(text);
        }
        /* When the converter rejects the string, fall back to the date part
         * alone. */
        catch (Exception ex) when (ex is ArgumentException or FormatException) {
            // The length check above guarantees at least eight characters. The time and offset are
            // dropped, so the result is midnight of that day with an unspecified Kind.
            return DateTime.TryParseExact(text[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
        }
    }

    /// <summary>
    /// Converts a raw WMI value to a report value of the requested kind.
    /// </summary>
    public static SystemReportValue ToValue(object raw, SystemReportValueKind kind) {

        // Null gives Empty for every kind, including TextList.
        if (raw is null) {
            return SystemReportValue.Empty;
        }

        switch (kind) {
            case SystemReportValueKind.Integer:
                return SystemReportValue.Integer(ToInt64(raw));
            case SystemReportValueKind.Bytes:
                return SystemReportValue.Bytes(ToUInt64(raw));
            case SystemReportValueKind.MegaHertz:
                return SystemReportValue.MegaHertz(ToInt64(raw));
            case SystemReportValueKind.BitsPerSecond:
                return SystemReportValue.BitsPerSecond(ToInt64(raw));
            case SystemReportValueKind.Hex:
                return SystemReportValue.Hex(ToInt64(raw));
            case SystemReportValueKind.Boolean:
                // A non-bool value gives Empty rather than false.
                return raw is bool value ? SystemReportValue.Boolean(value) : SystemReportValue.Empty;
            case SystemReportValueKind.DateTime:
                return SystemReportValue.DateTime(ToDateTime(raw));
            case SystemReportValueKind.Date:
                return SystemReportValue.Date(ToDateTime(raw));
        }

        /* WMI arrays come back as object arrays, which is why this converts
         * each element rather than casting to string[]. */
        if (kind == SystemReportValueKind.TextList) {

            if (raw is Array items) {

                var list = new List<string>(items.Length);

                foreach (var item in items) {
                    // Null elements are kept as null entries, unlike GetStringArray, which drops
                    // them.
                    list.Add(item?.ToString());
                }

                return SystemReportValue.TextList(list);
            }

            // A scalar value becomes a one-element list.
            return SystemReportValue.TextList(new[] { raw.ToString() });
        }

        // An array for any other kind is listed element by element; ToString on the array would
        // give only its type name.
        if (raw is Array) {

            var list = new List<string>(((Array)raw).Length);

            foreach (var item in (Array)raw) {
                list.Add(item?.ToString());
            }

            return SystemReportValue.TextList(list);
        }

        return SystemReportValue.Text(raw.ToString());
    }
}
