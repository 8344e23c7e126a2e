/*
 * Keeps the column filters of one view, one definition per sort member path, created lazily by
 * GetOrCreate with buckets chosen by the column's kind. Each definition ORs its checked buckets,
 * and Passes ANDs the columns that have a selection. After any check state changes, Invalidate
 * must run before Passes, because both levels filter through snapshots of the selection rather
 * than the live IsSelected flags. Row values come straight from FileObject when possible,
 * otherwise from a public property found by reflection and cached across all instances. File-type
 * buckets follow the items passed in, and selected values survive a rebuild.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Properties;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls.ColumnFilter;

/// <summary>
/// Per-view state of the column filter UI: the filter definitions (one per
/// filterable column) and the combined predicate.
/// </summary>
public sealed class ColumnFilterState
{
    /// <summary>
    /// Static and shared by every view, keyed by runtime type and property name. A missing property
    /// is cached as null, so ReadProperty returns null for it without repeating the lookup.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo> PropertyCache = new();

    /// <summary>
    /// Ordinal keys, so the sort path must match a GetKind entry exactly, including case.
    /// </summary>
    private readonly Dictionary<string, ColumnFilterDefinition> _definitions = new(StringComparer.Ordinal);
    /// <summary>
    /// Snapshot of the definitions with a selection; only Invalidate rebuilds it.
    /// </summary>
    private ColumnFilterDefinition[] _active = System.Array.Empty<ColumnFilterDefinition>();

    /// <summary>True while any column has a non-empty selection.</summary>
    public bool HasAnyActive => _active.Length > 0;

    /// <summary>
    /// Order matters: each definition refreshes its own selected snapshot first, because
    /// HasSelection reads that snapshot; the reverse order would build _active from stale
    /// selections.
    /// </summary>
    public void Invalidate()
    {
        foreach (ColumnFilterDefinition d in _definitions.Values)
        {
            d.Invalidate();
        }
        _active = _definitions.Values.Where(d => d.HasSelection).ToArray();
    }

    // --------------------------------------------------------------------
    //  Column -> filterable property mapping (by sort path)
    // --------------------------------------------------------------------

    public static ColumnFilterKind GetKind(string sortMemberPath)
    {
        // A null path matches no constant and falls to None, like any unknown path; for example,
        // "SizeOnDisk" gives Size and "Attributes" gives None.
        return sortMemberPath switch
        {
            "NameForSorting" or "VolumeNameForSorting" or "Name" or "FileName" or "DisplayName" => ColumnFilterKind.Name,
            "ModifiedDate" => ColumnFilterKind.DateModified,
            "TypeForSorting" => ColumnFilterKind.FileType,
            "Size" or "SizeOnDisk" => ColumnFilterKind.Size,
            _ => ColumnFilterKind.None,
        };
    }

    public bool IsFilterable(string sortMemberPath) => GetKind(sortMemberPath) != ColumnFilterKind.None;

    /// <summary>
    /// True only for a column whose definition was already created by GetOrCreate and has a checked
    /// bucket; a column never opened reports false.
    /// </summary>
    public bool HasSelection(string sortMemberPath)
    {
        return sortMemberPath != null && _definitions.TryGetValue(sortMemberPath, out ColumnFilterDefinition d) && d.HasSelection;
    }

    /// <summary>
    /// Returns the (cached) definition of a column, creating it on first use.
    /// The definition keeps its bucket and check state between calls.
    /// File-type buckets are rebuilt from the given items on every call.
    /// </summary>
    public ColumnFilterDefinition GetOrCreate(string sortMemberPath, IEnumerable<object> items)
    {
        // A null path or a non-filterable column yields null instead of a definition, so callers
        // must check the result.
        if (sortMemberPath == null)
        {
            return null;
        }

        ColumnFilterKind kind = GetKind(sortMemberPath);
        if (kind == ColumnFilterKind.None)
        {
            return null;
        }

        if (_definitions.TryGetValue(sortMemberPath, out ColumnFilterDefinition existing))
        {
            // Only file-type buckets depend on the items; name, date and size buckets are fixed at
            // creation and reused as they are.
            if (kind == ColumnFilterKind.FileType)
            {
                RefreshFileTypeBuckets(existing, sortMemberPath, items);
            }
            return existing;
        }

        // The bucket factories are lazy iterators; the ObservableCollection constructor enumerates
        // them once, which is when file-type buckets read the items.
        var created = new ColumnFilterDefinition(kind, BuildBuckets(kind, sortMemberPath, items));
        _definitions[sortMemberPath] = created;
        return created;
    }

    /// <summary>
    /// Columns combine with AND: with "A - G" checked under Name and one size class checked, a row
    /// must match both. With no active column, every row passes.
    /// </summary>
    public bool Passes(object item)
    {
        foreach (ColumnFilterDefinition d in _active)
        {
            if (!d.Passes(item))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Each definition unchecks its buckets and refreshes its own snapshot; the final Invalidate
    /// then empties _active, so HasAnyActive turns false.
    /// </summary>
    public void Clear()
    {
        foreach (ColumnFilterDefinition d in _definitions.Values)
        {
            d.Clear();
        }
        Invalidate();
    }

    // --------------------------------------------------------------------
    //  Bucket factories
    // --------------------------------------------------------------------

    private static IEnumerable<ColumnFilterBucket> BuildBuckets(ColumnFilterKind kind, string sortMemberPath, IEnumerable<object> items)
    {
        // None returns an empty list, though GetOrCreate returns before reaching here for that
        // kind.
        return kind switch
        {
            ColumnFilterKind.Name => BuildNameBuckets(sortMemberPath),
            ColumnFilterKind.DateModified => BuildDateBuckets(sortMemberPath),
            ColumnFilterKind.Size => BuildSizeBuckets(sortMemberPath),
            ColumnFilterKind.FileType => BuildFileTypeBuckets(sortMemberPath, items),
            _ => [],
        };
    }

    private static object ReadProperty(object item, string propertyName)
    {
        // Exceptions from the getter become null, so such a row matches no bucket that needs a
        // value; only the Name Other bucket accepts a null.
        PropertyInfo property = PropertyCache.GetOrAdd((item.GetType(), propertyName), static key => key.Item1.GetProperty(key.Item2));
        try
        {
            return property?.GetValue(item);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string RowName(object item, string sortMemberPath)
    {
        if (item is FileObject file)
        {
            return file.Name;
        }
        // Tries "Name" first, then the sort path; a value that isn't a string becomes null through
        // the as cast.
        return (ReadProperty(item, "Name") ?? ReadProperty(item, sortMemberPath)) as string;
    }

    private static string RowFileType(object item, string sortMemberPath)
    {
        if (item is FileObject file)
        {
            return file.FileTypeName;
        }
        // Same fallback as RowName, with "FileTypeName" tried first and non-string values becoming
        // null.
        return (ReadProperty(item, "FileTypeName") ?? ReadProperty(item, sortMemberPath)) as string;
    }

    private static DateTime? RowDate(object item, string sortMemberPath)
    {
        if (item is FileObject file)
        {
            return file.ModifiedDate;
        }
        // Anything other than a DateTime, including null, becomes null, so the row fits no date
        // bucket.
        return ReadProperty(item, sortMemberPath) as DateTime?;
    }

    private static long? RowSize(object item, string sortMemberPath, bool onDisk)
    {
        if (item is FileObject file)
        {
            return onDisk ? file.SizeOnDisk : file.Size;
        }
        // Only the four integer types are accepted; other numeric types such as double fall
        // through to null.
        object raw = ReadProperty(item, sortMemberPath);
        if (raw is long l)
        {
            return l;
        }
        if (raw is ulong ul)
        {
            // Clamped so an oversized unsigned value stays positive: ulong.MaxValue becomes
            // long.MaxValue instead of wrapping to -1.
            return (long)System.Math.Min(ul, long.MaxValue);
        }
        if (raw is int i)
        {
            return i;
        }
        if (raw is uint ui)
        {
            return ui;
        }
        return null;
    }

    // --- Name: letter ranges plus an "Other" bucket -------------------------

    private static IEnumerable<ColumnFilterBucket> BuildNameBuckets(string sortMemberPath)
    {
        (char from, char to)[] rangeBoundaries =
        {
            ('A', 'G'), ('H', 'M'), ('N', 'S'), ('T', 'Z'),
        };
        foreach ((char from, char to) in rangeBoundaries)
        {
            // Per-iteration copies that the bucket predicate captures.
            char rangeFrom = from, rangeTo = to;
            yield return new ColumnFilterBucket(
                string.Format(CultureInfo.CurrentCulture, "{0} - {1}", rangeFrom, rangeTo),
                item => InAlphabeticalRange(RowName(item, sortMemberPath), rangeFrom, rangeTo));
        }
        // Everything not starting with a letter from A to Z, including null or empty names, lands
        // here; its match is the exact complement of the combined letter ranges.
        yield return new ColumnFilterBucket(
            Resources.ColumnFilter_Name_Other,
            item => !InAlphabeticalRange(RowName(item, sortMemberPath), 'A', 'Z'));
    }

    /// <summary>
    /// char.IsLetter also accepts non-Latin letters, which InAlphabeticalRange then places outside
    /// A to Z.
    /// </summary>
    private static bool StartsWithLetter(string name) => !string.IsNullOrEmpty(name) && char.IsLetter(name[0]);

    private static bool InAlphabeticalRange(string name, char from, char to)
    {
        if (!StartsWithLetter(name))
        {
            return false;
        }
        // Uppercased so 'b' falls in A - G. A non-Latin letter counts as a letter but lies outside
        // every range, so it matches only Other.
        char upper = char.ToUpperInvariant(name[0]);
        // Compares character codes: "hello" gives 'H', which falls in H - M; "42.txt" fails
        // StartsWithLetter and matches only Other.
        return upper >= from && upper <= to;
    }

    // --- DateModified: the FilterDateModifiedEnum relative ranges -----------

    private static IEnumerable<ColumnFilterBucket> BuildDateBuckets(string sortMemberPath)
    {
        // Array order is the order of the checkboxes in the panel.
        FilterDateModifiedEnum[] values =
        {
            FilterDateModifiedEnum.Today, FilterDateModifiedEnum.Yesterday,
            FilterDateModifiedEnum.ThisWeek, FilterDateModifiedEnum.LastWeek,
            FilterDateModifiedEnum.ThisMonth, FilterDateModifiedEnum.LastMonth,
            FilterDateModifiedEnum.ThisYear, FilterDateModifiedEnum.LastYear,
        };
        foreach (FilterDateModifiedEnum value in values)
        {
            // Each bucket owns a Filter with only DateModified set and reuses its range test,
            // captured in the predicate.
            var range = new Filter { DateModified = value };
            yield return new ColumnFilterBucket(
                DateLabel(value),
                item => RowDate(item, sortMemberPath) is { } date && range.IsDateModifiedInRange(date));
        }
    }

    private static string DateLabel(FilterDateModifiedEnum value)
    {
        // An enum value missing from this switch gets an empty label.
        return value switch
        {
            FilterDateModifiedEnum.Today => Resources.FilterOptionsControl_DateModified_Today,
            FilterDateModifiedEnum.Yesterday => Resources.FilterOptionsControl_DateModified_Yesterday,
            FilterDateModifiedEnum.ThisWeek => Resources.FilterOptionsControl_DateModified_ThisWeek,
            FilterDateModifiedEnum.LastWeek => Resources.FilterOptionsControl_DateModified_LastWeek,
            FilterDateModifiedEnum.ThisMonth => Resources.FilterOptionsControl_DateModified_ThisMonth,
            FilterDateModifiedEnum.LastMonth => Resources.FilterOptionsControl_DateModified_LastMonth,
            FilterDateModifiedEnum.ThisYear => Resources.FilterOptionsControl_DateModified_ThisYear,
            FilterDateModifiedEnum.LastYear => Resources.FilterOptionsControl_DateModified_LastYear,
            _ => string.Empty,
        };
    }

    // --- Size: the FilterSizeEnum classes -----------------------------------

    private static IEnumerable<ColumnFilterBucket> BuildSizeBuckets(string sortMemberPath)
    {
        // Decided once per column: FileObject rows then use SizeOnDisk or Size, and other rows
        // read the sort path property directly.
        bool onDisk = string.Equals(sortMemberPath, "SizeOnDisk", System.StringComparison.Ordinal);
        FilterSizeEnum[] values =
        {
            FilterSizeEnum.Empty, FilterSizeEnum.Tiny, FilterSizeEnum.Small, FilterSizeEnum.Medium,
            FilterSizeEnum.Large, FilterSizeEnum.XLarge, FilterSizeEnum.XXLarge,
        };
        foreach (FilterSizeEnum value in values)
        {
            // Same pattern as the date buckets, a Filter holding only Size; rows without a
            // readable size match no size class.
            var range = new Filter { Size = value };
            yield return new ColumnFilterBucket(
                SizeLabel(value),
                item => RowSize(item, sortMemberPath, onDisk) is { } size && range.IsSizeInRange(size));
        }
    }

    private static string SizeLabel(FilterSizeEnum value)
    {
        return value switch
        {
            FilterSizeEnum.Empty => Resources.FilterOptionsControl_Size_Empty,
            FilterSizeEnum.Tiny => Resources.FilterOptionsControl_Size_Tiny,
            FilterSizeEnum.Small => Resources.FilterOptionsControl_Size_Small,
            FilterSizeEnum.Medium => Resources.FilterOptionsControl_Size_Medium,
            FilterSizeEnum.Large => Resources.FilterOptionsControl_Size_Large,
            FilterSizeEnum.XLarge => Resources.FilterOptionsControl_Size_XLarge,
            FilterSizeEnum.XXLarge => Resources.FilterOptionsControl_Size_XXLarge,
            _ => string.Empty,
        };
    }

    // --- FileType: buckets are the distinct values of the view's items -----

    private static IEnumerable<ColumnFilterBucket> BuildFileTypeBuckets(string sortMemberPath, IEnumerable<object> items)
    {
        foreach (string type in DistinctFileTypes(sortMemberPath, items))
        {
            string value = type;
            // Case-insensitive under the current culture, the same comparer used by
            // DistinctFileTypes, so "PDF" and "pdf" rows share one bucket.
            yield return new ColumnFilterBucket(value, item => string.Equals(RowFileType(item, sortMemberPath), value, System.StringComparison.CurrentCultureIgnoreCase));
        }
    }

    private static List<string> DistinctFileTypes(string sortMemberPath, IEnumerable<object> items)
    {
        // Non-string or null types are dropped by OfType, empty ones by Where, case variants merge
        // into one entry, and the result is culture-sorted; for example, "Text", "text", "", null
        // and "Image" give "Image" and "Text".
        return items
            .Select(item => RowFileType(item, sortMemberPath))
            .OfType<string>()
            .Where(type => type.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(type => type, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Replaces every bucket object with a new one built from the current items, carrying over
    /// which labels were checked.
    /// </summary>
    private static void RefreshFileTypeBuckets(ColumnFilterDefinition definition, string sortMemberPath, IEnumerable<object> items)
    {
        var distinct = DistinctFileTypes(sortMemberPath, items);
        // Selected labels are read before the buckets are cleared, since Clear discards the old
        // objects.
        var selected = new HashSet<string>(
            definition.Buckets.Where(b => b.IsSelected).Select(b => b.Label),
            StringComparer.CurrentCultureIgnoreCase);
        // A selected value always stays a bucket, even if no loaded item
        // currently carries it; otherwise a active filter would silently
        // vanish from a tab that does not contain it.
        foreach (string sel in selected)
        {
            // Case-insensitive, so a selected "pdf" adds no second bucket when the items carry
            // "PDF".
            if (!distinct.Contains(sel, StringComparer.CurrentCultureIgnoreCase))
            {
                distinct.Add(sel);
            }
        }
        // Sorted again so appended selected values take their place among the others.
        distinct.Sort(StringComparer.CurrentCulture);

        // Clearing and refilling the same ObservableCollection notifies any list bound to it, so
        // an open panel shows the new buckets.
        definition.Buckets.Clear();
        foreach (string type in distinct)
        {
            string value = type;
            var bucket = new ColumnFilterBucket(value, item => string.Equals(RowFileType(item, sortMemberPath), value, System.StringComparison.CurrentCultureIgnoreCase))
            {
                // Restores the check by case-insensitive label match; each selected label yields
                // exactly one checked bucket.
                IsSelected = selected.Contains(value),
            };
            definition.Buckets.Add(bucket);
        }
        // Points the definition's snapshot at the new bucket objects; the selected set is
        // unchanged, so HasSelection and the state's _active stay valid.
        definition.Invalidate();
    }
}
