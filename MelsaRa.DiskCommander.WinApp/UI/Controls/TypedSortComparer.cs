using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// <see cref="IComparer"/> for a grid's sort descriptions that resolves its
/// accessors ahead of time instead of reflecting per comparison.
///
/// Sort descriptions require <c>SortDescription.PropertyName</c> to be one
/// identifier or a dot-separated chain of identifiers.
///
/// The sort evaluates the items' own properties through strongly-typed lambdas,
/// caches the accessor per type and path in a ConcurrentDictionary, and keeps
/// each ORDER BY key independent: an equal key falls through to the next key,
/// first to last. <see cref="TryCreate"/> requires at least one key. A path the
/// shape check rejects leaves the grid on its stock comparer.
///
/// Equal keys fall to the next ORDER BY key and then, in <see cref="Sort{T}"/>,
/// to the rows' existing order.
/// </summary>
public sealed class TypedSortComparer : IComparer
{
    private readonly SortKey[] _keys;

    private TypedSortComparer(SortKey[] keys)
    {
        _keys = keys;
    }

    /// <summary>
    /// Wraps a sort in an <see cref="IComparer"/>, or leaves the grid on its stock
    /// comparer. Every key must name a supported value path.
    /// </summary>
    public static bool TryCreate(IReadOnlyList<SortDescription> sorting, out TypedSortComparer? comparer)
    {
        // TryCreate leaves comparer null on every false return, so callers see either false with
        // null or true with a comparer holding one key per sort description.
        comparer = null;
        // An empty sort has no key to fall through, so it stays on the grid's stock comparer
        // instead of producing a comparer that always returns 0.
        if (sorting == null || sorting.Count == 0)
        {
            return false;
        }

        var keys = new SortKey[sorting.Count];
        for (var i = 0; i < sorting.Count; i++)
        {
            var path = sorting[i].PropertyName;
            // One rejected path rejects the whole sort, so the keys are never a partial set of the
            // user's columns.
            if (!IsSupportedPath(path))
            {
                return false;
            }

            keys[i] = new SortKey(path, sorting[i].Direction == ListSortDirection.Descending);
        }

        comparer = new TypedSortComparer(keys);
        return true;
    }

    private static bool IsSupportedPath(string path)
    {
        // A null or empty property name has no segment to resolve.
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // True at the start and after each dot, so a leading dot, a trailing dot or two dots in a
        // row ("a..b") all fail.
        var expectsSegment = true;
        foreach (var character in path)
        {
            if (character == '.')
            {
                if (expectsSegment)
                {
                    return false;
                }

                expectsSegment = true;
            }
            else
            {
                // A segment starts with a letter or underscore and continues with letters, digits
                // or underscores, so "Size2" passes and "2Size" fails.
                if (expectsSegment ? !(char.IsLetter(character) || character == '_') : !(char.IsLetterOrDigit(character) || character == '_'))
                {
                    return false;
                }

                expectsSegment = false;
            }
        }

        // Ending on a dot leaves a segment still expected, so "Name." is rejected.
        return !expectsSegment;
    }

    public int Compare(object left, object right)
    {
        // The same reference, or two nulls, compare equal without reading any property.
        if (left == right)
        {
            return 0;
        }

        // A null row sorts before every non-null row; the order is fixed before any key is read.
        if (left == null)
        {
            return -1;
        }

        if (right == null)
        {
            return 1;
        }

        // A list mixing view models of different types keys each row on its own type.
        var leftType = left.GetType();
        var rightType = right.GetType();
        foreach (var key in _keys)
        {
            var leftAccessor = key.For(leftType);
            // Rows of one type share the accessor, which skips a second cache lookup on the common
            // path.
            var rightAccessor = ReferenceEquals(leftType, rightType) ? leftAccessor : key.For(rightType);
            var compared = Compare(leftAccessor, left, rightAccessor, right);
            if (compared != 0)
            {
                // The direction flips only this key's result, so each key keeps its own direction
                // and a tie still falls to the next key.
                return key.Descending ? -compared : compared;
            }
        }

        // Equal on every key; here in the comparer the rows' given order is not consulted, only
        // Sort adds that last tie-break.
        return 0;
    }

    /// <summary>
    /// Compares two rows whose keys share a primary kind, on that kind's typed
    /// accessors so no value is boxed. A shared kind guarantees both sides of
    /// <paramref name="left"/>/<paramref name="right"/> expose that kind's
    /// accessor.
    /// </summary>
    private static int Compare(
        Accessor leftAccessor,
        object left,
        Accessor rightAccessor,
        object right) =>
        leftAccessor.Kind == rightAccessor.Kind
            ? leftAccessor.Kind switch
            {
                ValueKind.String => string.Compare(
                    leftAccessor.AsString(left),
                    rightAccessor.AsString(right),
                    StringComparison.CurrentCulture),
                ValueKind.Int64 => leftAccessor.AsInt64(left).CompareTo(rightAccessor.AsInt64(right)),
                ValueKind.Double => leftAccessor.AsDouble(left).CompareTo(rightAccessor.AsDouble(right)),
                ValueKind.DateTime => leftAccessor.AsDateTime(left).CompareTo(rightAccessor.AsDateTime(right)),
                ValueKind.Boolean => leftAccessor.AsBoolean(left).CompareTo(rightAccessor.AsBoolean(right)),
                _ => Comparer.Default.Compare(leftAccessor.AsObject(left), rightAccessor.AsObject(right)),
            }
            : Comparer.Default.Compare(leftAccessor.AsObject(left), rightAccessor.AsObject(right));

    /// <summary>
    /// Returns <paramref name="rows"/> in sort order, by projecting each ORDER-BY key down to a
    /// comparable value once per row instead of dispatching back through this comparer for every
    /// pairwise comparison. A sort by a single key that resolves to a number reorders the
    /// indices together with the keys and then restores the given order inside each tie.
    /// Equal keys fall to the next ORDER-BY key and then to the rows' given order.
    /// The returned list holds the caller's row references.
    /// </summary>
    public List<T> Sort<T>(IReadOnlyList<T> rows) where T : class
    {
        var count = rows.Count;
        // order holds row indices; the rows themselves are never moved until the final copy.
        var order = new int[count];
        for (var i = 0; i < count; i++)
        {
            order[i] = i;
        }

        // With fewer than two rows there is nothing to order, but a new list is still returned so
        // the caller never gets its own list back.
        if (count < 2)
        {
            return new List<T>(rows);
        }

        var rowType = rows[0].GetType();
        var allSameType = true;
        // The loop stops at the first row of a different type, since one mismatch forces the
        // general path.
        for (var i = 1; i < count && allSameType; i++)
        {
            allSameType = ReferenceEquals(rows[i].GetType(), rowType);
        }

        if (allSameType)
        {
            var columns = new Column[_keys.Length];
            for (var key = 0; key < _keys.Length; key++)
            {
                // Each key is read from every row once here, so a sort over n rows calls the
                // property getters n times per key instead of on every comparison.
                columns[key] = Column.Read(_keys[key].For(rowType), _keys[key].Descending, rows);
            }

            // A sort by one bare number column lets Array.Sort reorder the keys in the same
            // typed sort that orders the indices.
            if (columns.Length != 1 || !columns[0].TrySortAsNumbers(order))
            {
                // A multi-key or non-numeric sort compares the projected columns, with each
                // column's direction applied only to its own result.
                Array.Sort(order, (left, right) =>
                {
                    foreach (var column in columns)
                    {
                        var compared = column.Compare(left, right);
                        if (compared != 0)
                        {
                            return column.Descending ? -compared : compared;
                        }
                    }

                    // The row index is the last key, which makes the unstable Array.Sort produce a
                    // stable order.
                    return left.CompareTo(right);
                });
            }
        }
        else
        {
            // Rows normally share one type, so this branch is a fallback for a list mixing view
            // models; it compares through the full per-comparison path.
            Array.Sort(order, (left, right) =>
            {
                // Each comparison reads the properties again through the per-type accessors, which
                // is slower but copes with rows of different types.
                var compared = Compare(rows[left], rows[right]);
                // Equal rows keep their given order, as on the single-type path.
                return compared == 0 ? left.CompareTo(right) : compared;
            });
        }

        var sorted = new List<T>(count);
        // The result holds the same row references as rows, in sorted order.
        foreach (var index in order)
        {
            sorted.Add(rows[index]);
        }

        return sorted;
    }

    // Accessors depend only on the row type and the property path, so they are cached for
    // the process; building one compiles expression trees, which costs far more than
    // the comparisons they serve.
    private static readonly ConcurrentDictionary<(Type Type, string Path), Accessor> _accessors = new();

    /// <summary>
    /// GetOrAdd may run BuildAccessor more than once for the same key under a race; only one result
    /// is kept, and building has no side effects.
    /// </summary>
    private static Accessor GetAccessor(Type type, string path) =>
        _accessors.GetOrAdd((type, path), key => BuildAccessor(key.Type, key.Path));

    /// <summary>
    /// Every row reads null through this accessor, so a missing property ties all rows on this key
    /// and the next key decides.
    /// </summary>
    private static readonly Accessor MissingAccessor = new(_ => null!);

    /// <summary>
    /// The strongly-typed accessor for an ORDER-BY key's property path, found
    /// through reflection. A missing property yields a null comparison key every
    /// row shares instead of a sort failing mid-run.
    /// </summary>
    private static Accessor BuildAccessor(Type type, string path)
    {
        var segments = path.Split('.');
        // A dotted path goes through the reflective chain reader, which has no typed readers, so
        // its Kind stays Object.
        if (segments.Length > 1)
        {
            return BuildChainAccessor(type, segments);
        }

        var property = FindProperty(type, segments[0]);
        if (property == null)
        {
            return MissingAccessor;
        }

        var item = Expression.Parameter(typeof(object), "item");
        // The item is cast to the exact row type, so the accessor is valid only for rows of that
        // type; the cache key includes the type for that reason.
        Expression body = Expression.Property(
            Expression.Convert(item, type),
            property);

        var asObject = Expression.Lambda<Func<object, object>>(
            Expression.Convert(body, typeof(object)),
            item).Compile();

        var propertyType = property.PropertyType;
        if (propertyType == typeof(string))
        {
            return new Accessor(asObject)
            {
                Kind = ValueKind.String,
                AsString = Expression.Lambda<Func<object, string>>(body, item).Compile(),
            };
        }

        // Every listed integer type widens to long exactly; ulong is missing since its upper half
        // would not fit, so it falls to the Object path.
        if (propertyType == typeof(long) || propertyType == typeof(int) ||
            propertyType == typeof(short) || propertyType == typeof(byte) ||
            propertyType == typeof(sbyte) || propertyType == typeof(ushort) ||
            propertyType == typeof(uint))
        {
            return new Accessor(asObject)
            {
                Kind = ValueKind.Int64,
                AsInt64 = Expression.Lambda<Func<object, long>>(
                    Expression.Convert(body, typeof(long)), item).Compile(),
            };
        }

        // A float widens to double exactly, so float and double columns order the same way.
        if (propertyType == typeof(double) || propertyType == typeof(float))
        {
            return new Accessor(asObject)
            {
                Kind = ValueKind.Double,
                AsDouble = Expression.Lambda<Func<object, double>>(
                    Expression.Convert(body, typeof(double)), item).Compile(),
            };
        }

        if (propertyType == typeof(DateTime))
        {
            return new Accessor(asObject)
            {
                Kind = ValueKind.DateTime,
                AsDateTime = Expression.Lambda<Func<object, DateTime>>(body, item).Compile(),
            };
        }

        if (propertyType == typeof(bool))
        {
            return new Accessor(asObject)
            {
                Kind = ValueKind.Boolean,
                AsBoolean = Expression.Lambda<Func<object, bool>>(body, item).Compile(),
            };
        }

        // Any other type, for example decimal, an enum or a nullable, compares its boxed value
        // through Comparer.Default.
        return new Accessor(asObject);
    }

    /// <summary>
    /// A chained path whose intermediate is null compares as a null key in every
    /// such row, the same degenerate ordering as a missing property, instead of
    /// throwing the way an unchecked chain would.
    /// </summary>
    private static Accessor BuildChainAccessor(Type type, string[] segments)
    {
        var properties = new PropertyInfo[segments.Length];
        var current = type;
        // Each segment is resolved on the declared type of the previous property, so a derived
        // runtime type's extra properties are not reachable.
        for (var i = 0; i < segments.Length; i++)
        {
            var property = FindProperty(current, segments[i]);
            if (property == null)
            {
                return MissingAccessor;
            }

            properties[i] = property;
            current = property.PropertyType;
        }

        return new Accessor(item =>
        {
            object current = item;
            foreach (var property in properties)
            {
                // A null intermediate ends the walk with null rather than calling GetValue on
                // null.
                if (current == null)
                {
                    return null;
                }

                current = property.GetValue(current);
            }

            return current;
        });
    }

    /// <summary>
    /// A readable, non-indexed public instance property, or null when there is
    /// none. When <c>GetProperty</c> reports an ambiguity (a member hidden with
    /// <c>new</c>), the most derived declaration wins.
    /// </summary>
    private static PropertyInfo? FindProperty(Type type, string name)
    {
        try
        {
            // Without DeclaredOnly an inherited property is found too; a name hidden with new
            // throws AmbiguousMatchException, handled below.
            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            // An indexer or write-only property cannot be read as a plain value, so it counts as
            // missing.
            return property != null && property.CanRead && property.GetIndexParameters().Length == 0
                ? property
                : null;
        }
        catch (AmbiguousMatchException)
        {
            // Walking from the row type toward its base finds the most derived readable
            // declaration first.
            for (var current = type; current != null; current = current.BaseType)
            {
                var declared = current.GetProperty(
                    name,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (declared != null && declared.CanRead && declared.GetIndexParameters().Length == 0)
                {
                    return declared;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Strongly-typed readers for one ORDER-BY key's property path. The
    /// <see cref="Kind"/> names the primary type: the comparer compares through
    /// that kind's accessor, so no value is boxed, and falls back to
    /// <see cref="AsObject"/> when the two sides' kinds differ or no typed
    /// reader exists.
    /// </summary>
    private sealed class Accessor(Func<object, object> asObject)
    {
        public Func<object, object> AsObject { get; init; } = asObject;

        public ValueKind Kind { get; init; } = ValueKind.Object;

        /// <summary>
        /// Set only on the accessor of a bare scalar property, so an index sort
        /// reads typed values instead of boxing one per comparison.
        /// </summary>
        public Func<object, string>? AsString { get; init; }

        public Func<object, long>? AsInt64 { get; init; }

        public Func<object, double>? AsDouble { get; init; }

        public Func<object, DateTime>? AsDateTime { get; init; }

        public Func<object, bool>? AsBoolean { get; init; }
    }

    /// <summary>
    /// One ORDER-BY key's comparison kind.
    /// </summary>
    private enum ValueKind
    {
        Object,
        String,
        Int64,
        Double,
        DateTime,
        Boolean,
    }

    /// <summary>
    /// One ORDER-BY key: the property path and direction the user chose. The
    /// accessor is looked up per row type through <see cref="_accessors"/>; the
    /// last result is held here too so the dictionary is not consulted per
    /// comparison on the common single-type list.
    /// </summary>
    private sealed class SortKey(string path, bool descending)
    {
        private Resolved _cached;

        public string Path { get; } = path;

        public bool Descending { get; } = descending;

        public Accessor For(Type type)
        {
            var cached = _cached;
            // Reading _cached once into a local means a concurrent replacement cannot mix one type
            // with another type's accessor.
            if (cached != null && ReferenceEquals(cached.Type, type))
            {
                return cached.Accessor;
            }

            var accessor = GetAccessor(type, Path);
            // Only the last type is kept, so alternating types in a mixed list replace it each
            // time and fall back to the dictionary.
            _cached = new Resolved(type, accessor);
            return accessor;
        }

        /// <summary>
        /// The accessor last resolved for a row type.
        /// </summary>
        private sealed record Resolved(Type Type, Accessor Accessor);
    }

    /// <summary>
    /// One ORDER-BY key's projected keys, one entry per row: the typed value, or
    /// -1 for a text row whose value was null.
    /// </summary>
    private sealed class Column
    {
        private const int StackKeyBytes = 1024;

        private long[] _numbers;

        private double[] _reals;

        private object[] _objects;

        private Column(ValueKind kind, bool descending)
        {
            Kind = kind;
            Descending = descending;
        }

        private ValueKind Kind { get; }

        public bool Descending { get; }

        public static Column Read<T>(Accessor accessor, bool descending, IReadOnlyList<T> rows)
            where T : class
        {
            var column = new Column(accessor.Kind, descending);
            var count = rows.Count;
            switch (accessor.Kind)
            {
                case ValueKind.String:
                    // Texts are projected to dense rank numbers so the column can go through the
                    // long comparison and TrySortAsNumbers.
                    column._numbers = ReadTexts(accessor.AsString!, rows);
                    break;

                case ValueKind.Int64:
                    column._numbers = new long[count];
                    for (var i = 0; i < count; i++)
                    {
                        column._numbers[i] = accessor.AsInt64!(rows[i]);
                    }

                    break;

                case ValueKind.DateTime:
                    column._numbers = new long[count];
                    for (var i = 0; i < count; i++)
                    {
                        // Ticks orders DateTime values the same as DateTime.CompareTo, which
                        // ignores Kind.
                        column._numbers[i] = accessor.AsDateTime!(rows[i]).Ticks;
                    }

                    break;

                case ValueKind.Boolean:
                    column._numbers = new long[count];
                    for (var i = 0; i < count; i++)
                    {
                        // false maps to 0 and true to 1, matching bool.CompareTo, where false
                        // sorts first.
                        column._numbers[i] = accessor.AsBoolean!(rows[i]) ? 1 : 0;
                    }

                    break;

                case ValueKind.Double:
                    column._reals = new double[count];
                    for (var i = 0; i < count; i++)
                    {
                        column._reals[i] = accessor.AsDouble!(rows[i]);
                    }

                    break;

                default:
                    column._objects = new object[count];
                    for (var i = 0; i < count; i++)
                    {
                        column._objects[i] = accessor.AsObject(rows[i]);
                    }

                    break;
            }

            return column;
        }

        /// <summary>
        /// Each row's text projected to a number from one shared order in the
        /// current culture, so the sorted order matches the per-comparison path
        /// and texts that culture treats as equal get the same number. A row
        /// whose value was null gets -1, and the sort keys are built once per
        /// distinct value rather than once per row.
        /// </summary>
        private static long[] ReadTexts<T>(Func<object, string?> read, IReadOnlyList<T> rows)
            where T : class
        {
            var count = rows.Count;
            var numbers = new long[count];
            var indexOfRow = new int[count];
            // Ordinal lookup merges only identical texts; texts that differ but compare equal in
            // the culture are merged later by equal sort keys.
            var indexOfText = new Dictionary<string, int>(StringComparer.Ordinal);
            var texts = new List<string>();
            for (var row = 0; row < count; row++)
            {
                var text = read(rows[row]);
                if (text == null)
                {
                    // -1 sits below every rank, which starts at 0, so null texts sort first, as
                    // string.Compare puts null first.
                    indexOfRow[row] = -1;
                    continue;
                }

                if (!indexOfText.TryGetValue(text, out var index))
                {
                    index = texts.Count;
                    texts.Add(text);
                    indexOfText.Add(text, index);
                }

                indexOfRow[row] = index;
            }

            var compareInfo = CultureInfo.CurrentCulture.CompareInfo;
            var keys = new byte[texts.Count][];
            for (var index = 0; index < keys.Length; index++)
            {
                keys[index] = SortKeyOf(compareInfo, texts[index]);
            }

            var unique = new int[texts.Count];
            for (var index = 0; index < unique.Length; index++)
            {
                unique[index] = index;
            }

            // Only distinct texts are sorted, so a column of 10,000 rows with 50 distinct names
            // builds and compares 50 sort keys.
            Array.Sort(unique, (left, right) =>
                keys[left].AsSpan().SequenceCompareTo(keys[right]));

            var number = new long[texts.Count];
            var current = -1L;
            for (var index = 0; index < unique.Length; index++)
            {
                // Equal sort keys get the same rank; for example keys sorted as a, a, b give ranks
                // 0, 0, 1.
                if (index == 0 || !keys[unique[index]].AsSpan().SequenceEqual(keys[unique[index - 1]]))
                {
                    current++;
                }

                number[unique[index]] = current;
            }

            for (var row = 0; row < count; row++)
            {
                numbers[row] = indexOfRow[row] < 0 ? -1L : number[indexOfRow[row]];
            }

            return numbers;
        }

        /// <summary>
        /// Whether the column carries numbers whose <see cref="long"/> order the
        /// order list can be sorted by. <paramref name="order"/> ends holding the
        /// indices in sort order, with the rows' given order inside each tie.
        /// </summary>
        public bool TrySortAsNumbers(int[] order)
        {
            if (_numbers == null)
            {
                return false;
            }

            // A copy is sorted, so _numbers is left unchanged.
            var numbers = new long[_numbers.Length];
            for (var index = 0; index < numbers.Length; index++)
            {
                // Complementing a long is an exact, order-reversing map over its
                // whole range, which negating one is not (MinValue has none).
                numbers[index] = Descending ? ~_numbers[index] : _numbers[index];
            }

            // Sorts the numbers and moves each index in order with its number.
            Array.Sort(numbers, order);

            // Array.Sort is not a stable sort, so each tied run goes back into
            // the rows' order.
            var begin = 0;
            while (begin < numbers.Length)
            {
                var end = begin + 1;
                while (end < numbers.Length && numbers[end] == numbers[begin])
                {
                    end++;
                }

                if (end - begin > 1)
                {
                    // Within a tie the indices are put back in ascending order, which is the rows'
                    // given order, since order started as 0..n-1.
                    Array.Sort(order, begin, end - begin);
                }

                begin = end;
            }

            return true;
        }

        /// <summary>
        /// A string's sort key in the given culture: comparing two keys bytewise
        /// as unsigned bytes equals <see cref="CompareInfo.Compare(string, string,
        /// CompareOptions)"/>. A text whose key does not fit the stack buffer is
        /// retried at its exact length.
        /// </summary>
        private static byte[] SortKeyOf(CompareInfo compareInfo, string text)
        {
            Span<byte> stack = stackalloc byte[StackKeyBytes];
            // Only texts up to 100 chars try the fixed buffer first; longer ones are measured
            // first.
            if (text.Length <= 100)
            {
                try
                {
                    var written = compareInfo.GetSortKey(
                        text.AsSpan(),
                        stack,
                        CompareOptions.None);
                    return stack.Slice(0, written).ToArray();
                }
                catch (ArgumentException)
                {
                    // The key outgrew the stack buffer; sized below instead.
                }
            }

            // GetSortKeyLength gives the exact size, so this second call always fits.
            var key = new byte[compareInfo.GetSortKeyLength(text.AsSpan(), CompareOptions.None)];
            compareInfo.GetSortKey(text.AsSpan(), key, CompareOptions.None);
            return key;
        }

        /// <summary>
        /// The comparison the column's kind performs over its typed columns: the
        /// projection stores exactly what each kind compares.
        /// </summary>
        public int Compare(int left, int right) =>
            Kind switch
            {
                ValueKind.String or ValueKind.Int64 or ValueKind.DateTime or ValueKind.Boolean
                    => _numbers![left].CompareTo(_numbers[right]),
                ValueKind.Double => _reals![left].CompareTo(_reals[right]),
                _ => Comparer.Default.Compare(_objects![left], _objects[right]),
            };
    }
}
