using System.Globalization;

namespace MelsaRa.DiskCommander.LibEngine.Search;

/// <summary>
/// Reads the values of the search fields: sizes, dates, ages, attributes and number ranges.
/// Every method returns false with a message for the user instead of throwing.
/// </summary>
/// <remarks>
/// Comparisons: <c>&gt;</c>, <c>&gt;=</c>, <c>&lt;</c>, <c>&lt;=</c>, <c>=</c> and ranges written
/// <c>from..to</c> (either end may be left out). Numbers are read with the invariant culture.
/// </remarks>
internal static class ValueParser
{
    private const string SizeHint = "use e.g. >1MB, <=10KB, 1MB..5MB or empty";
    private const string DateHint = "use e.g. today, lastweek, 2024-05-01, >=2024-01 or 2024-01-01..2024-03-31";
    private const string DurationHint = "use e.g. 30d, 2w, 6m or 1y";
    private const string AttributeHint = "use e.g. hidden, readonly, system, !archive or h,-s";

    private enum Comparison
    {
        Equal,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual
    }

    // ---- sizes ----------------------------------------------------------------------------------

    public static bool TryParseSize(string value, out SearchSizeRange range, out string error)
    {
        // Outputs are set first, so every failed parse leaves an Any range beside its message.
        range = SearchSizeRange.Any;
        error = null;
        string text = value?.Trim() ?? string.Empty;

        if (text.Equals("empty", StringComparison.OrdinalIgnoreCase))
        {
            range = SearchSizeRange.Exactly(0);
            return true;
        }

        // A range is tried before a comparison sign, and its ends take no sign: ">1MB..2MB" fails.
        if (TrySplitRange(text, out string fromText, out string toText))
        {
            long? from = null, to = null;
            if (fromText.Length > 0)
            {
                if (!TryParseBytes(fromText, out long bytes)) return SizeError(value, out error);
                from = bytes;
            }
            if (toText.Length > 0)
            {
                if (!TryParseBytes(toText, out long bytes)) return SizeError(value, out error);
                to = bytes;
            }
            // ".." with both ends missing is rejected, and so is a reversed range; equal ends are
            // allowed.
            if (from is null && to is null || from > to)
            {
                return SizeError(value, out error);
            }
            range = new SearchSizeRange(from, to);
            return true;
        }

        Comparison comparison = ReadComparison(ref text);
        if (!TryParseBytes(text, out long size))
        {
            return SizeError(value, out error);
        }
        // Greater and Less shift by one byte: ">1KB" is at least 1025 and "<1KB" at most 1023.
        // long.MaxValue is not raised past itself, and "<0" gives an upper bound of -1, below
        // every size TryParseBytes returns.
        range = comparison switch
        {
            Comparison.Greater => SearchSizeRange.AtLeast(size == long.MaxValue ? size : size + 1),
            Comparison.GreaterOrEqual => SearchSizeRange.AtLeast(size),
            Comparison.Less => size == 0 ? new SearchSizeRange(null, -1) : SearchSizeRange.AtMost(size - 1),
            Comparison.LessOrEqual => SearchSizeRange.AtMost(size),
            _ => SearchSizeRange.Exactly(size)
        };
        return true;
    }

    /// <summary>A number with an optional unit: B, KB, MB, GB, TB (or K, M, G, T), powers of 1024.</summary>
    private static bool TryParseBytes(string text, out long bytes)
    {
        bytes = 0;
        text = text.Trim();
        int unitStart = text.Length;
        // The trailing letters are the unit, so "1.5MB", "1.5 MB" and "2k" all split there; no
        // letters means bytes.
        while (unitStart > 0 && char.IsLetter(text[unitStart - 1]))
        {
            unitStart--;
        }
        string unit = text[unitStart..].ToUpperInvariant();
        long factor = unit switch
        {
            "" or "B" => 1L,
            "K" or "KB" => 1L << 10,
            "M" or "MB" => 1L << 20,
            "G" or "GB" => 1L << 30,
            "T" or "TB" => 1L << 40,
            _ => 0L
        };
        // An unknown unit gives factor 0 and fails. AllowDecimalPoint alone rejects signs,
        // grouping and exponents, so "-1" and "1,024" fail.
        if (factor == 0
            || !decimal.TryParse(text[..unitStart].Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number))
        {
            return false;
        }
        decimal result = number * factor;
        if (result > long.MaxValue)
        {
            return false;
        }
        // decimal.Round takes halves to even: "1.5B" is 2 bytes and "0.5B" is 0, while "1.5MB" is
        // exactly 1572864.
        bytes = (long)decimal.Round(result);
        return true;
    }

    private static bool SizeError(string? value, out string error)
    {
        error = $"'{value}' is not a size – {SizeHint}";
        return false;
    }

    // ---- dates ----------------------------------------------------------------------------------

    /// <summary>
    /// Reads a date field. Words (today, yesterday, thisweek, lastweek, thismonth, lastmonth,
    /// thisyear, lastyear) count back from <paramref name="nowUtc"/>; a date names the whole day,
    /// month or year it writes (yyyy-MM-dd, yyyy-MM, yyyy); an age such as 7d or last7days means since then.
    /// </summary>
    public static bool TryParseDate(string value, DateTime nowUtc, out SearchDateRange range, out string error)
    {
        range = SearchDateRange.Any;
        error = null;
        string text = value?.Trim() ?? string.Empty;

        // Words are tried first, then ranges, then a period with an optional sign, and last an
        // age.
        if (TryParseDateWord(text, nowUtc, out range))
        {
            return true;
        }

        if (TrySplitRange(text, out string fromText, out string toText))
        {
            // An open end stays at MinValue or MaxValue. A from end starts at the first tick of
            // its period and a to end stops at the last tick of its own, so "yyyy-01..yyyy-03"
            // covers three whole months. Words and ages are not accepted as ends.
            DateTime from = DateTime.MinValue, to = DateTime.MaxValue;
            if (fromText.Length > 0)
            {
                if (!TryParsePeriod(fromText, out from, out _)) return DateError(value, out error);
            }
            if (toText.Length > 0)
            {
                if (!TryParsePeriod(toText, out _, out to)) return DateError(value, out error);
            }
            if (fromText.Length == 0 && toText.Length == 0 || from > to)
            {
                return DateError(value, out error);
            }
            range = SearchDateRange.Between(from, to);
            return true;
        }

        Comparison comparison = ReadComparison(ref text);
        if (TryParsePeriod(text, out DateTime start, out DateTime end))
        {
            // Greater starts one tick after the period ends and Less ends one tick before it
            // starts, so ">" of a month begins on the first day of the next month.
            range = comparison switch
            {
                Comparison.Greater => SearchDateRange.Since(end.AddTicks(1)),
                Comparison.GreaterOrEqual => SearchDateRange.Since(start),
                Comparison.Less => SearchDateRange.Before(start.AddTicks(-1)),
                Comparison.LessOrEqual => SearchDateRange.Before(end),
                _ => SearchDateRange.Between(start, end)
            };
            return true;
        }

        // An age alone: "modified:7d" is the last seven days, "<7d" and "last7days" (the search
        // options' choice) as well, ">7d" older than that.
        if (TryParseDuration(text.StartsWith("last", StringComparison.OrdinalIgnoreCase) ? text[4..] : text, out TimeSpan age, out _))
        {
            // Only Greater and GreaterOrEqual make an age mean "older than"; no sign, "=", "<" and
            // "<=" all mean within it.
            range = comparison is Comparison.Greater or Comparison.GreaterOrEqual
                ? SearchDateRange.OlderThan(age, nowUtc)
                : SearchDateRange.Since(SearchDateRange.Ago(age, nowUtc));
            return true;
        }

        return DateError(value, out error);
    }

    private static bool TryParseDateWord(string text, DateTime nowUtc, out SearchDateRange range)
    {
        // Every boundary is a UTC calendar day of nowUtc, not a local one.
        DateTime today = nowUtc.Date;
        // Weeks start on Monday.
        DateTime weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        DateTime monthStart = new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        DateTime yearStart = new DateTime(today.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // A word must match the whole text with no spaces, so "last week" is not one. The "this"
        // words and "today" have no upper end, while "yesterday" and the "last" words stop one
        // tick before the current period.
        switch (text.ToLowerInvariant())
        {
            case "today":
                range = SearchDateRange.Since(today);
                return true;
            case "yesterday":
                range = SearchDateRange.Between(today.AddDays(-1), today.AddTicks(-1));
                return true;
            case "thisweek":
                range = SearchDateRange.Since(weekStart);
                return true;
            case "lastweek":
                range = SearchDateRange.Between(weekStart.AddDays(-7), weekStart.AddTicks(-1));
                return true;
            case "thismonth":
                range = SearchDateRange.Since(monthStart);
                return true;
            case "lastmonth":
                range = SearchDateRange.Between(monthStart.AddMonths(-1), monthStart.AddTicks(-1));
                return true;
            case "thisyear":
                range = SearchDateRange.Since(yearStart);
                return true;
            case "lastyear":
                range = SearchDateRange.Between(yearStart.AddYears(-1), yearStart.AddTicks(-1));
                return true;
            default:
                range = SearchDateRange.Any;
                return false;
        }
    }

    /// <summary>A day (yyyy-MM-dd), a month (yyyy-MM) or a year (yyyy), as its first and last tick (UTC).</summary>
    private static bool TryParsePeriod(string text, out DateTime start, out DateTime end)
    {
        // The text is read as UTC and kept so, with no shift by the local zone.
        const DateTimeStyles styles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
        // The day format is tried first, then month, then year, and each must match the whole
        // text.
        if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, styles, out start))
        {
            end = start.AddDays(1).AddTicks(-1);
            return true;
        }
        if (DateTime.TryParseExact(text, "yyyy-MM", CultureInfo.InvariantCulture, styles, out start))
        {
            end = start.AddMonths(1).AddTicks(-1);
            return true;
        }
        // Only exactly four characters count as a year.
        if (text.Length == 4 && DateTime.TryParseExact(text, "yyyy", CultureInfo.InvariantCulture, styles, out start))
        {
            end = start.AddYears(1).AddTicks(-1);
            return true;
        }
        start = end = default;
        return false;
    }

    private static bool DateError(string? value, out string error)
    {
        error = $"'{value}' is not a date – {DateHint}";
        return false;
    }

    // ---- ages -----------------------------------------------------------------------------------

    /// <summary>
    /// A number and a unit: min, h, d, w, m (months of 30 days) or y (years of 365 days); the
    /// unit's full name works too (3days, 2weeks).
    /// </summary>
    public static bool TryParseDuration(string value, out TimeSpan duration, out string error)
    {
        duration = TimeSpan.Zero;
        error = null;
        string text = value?.Trim() ?? string.Empty;
        int unitStart = text.Length;
        while (unitStart > 0 && char.IsLetter(text[unitStart - 1]))
        {
            unitStart--;
        }
        // "m" is a month of 30 days, and minutes need "min". "6m" is 180 days and "1.5w" is 10.5.
        double days = text[unitStart..].ToLowerInvariant() switch
        {
            "min" or "mins" or "minute" or "minutes" => 1.0 / (24 * 60),
            "h" or "hour" or "hours" => 1.0 / 24,
            "d" or "day" or "days" => 1,
            "w" or "week" or "weeks" => 7,
            "m" or "mo" or "month" or "months" => 30,
            "y" or "year" or "years" => 365,
            _ => 0
        };
        // Checking the day count first keeps TimeSpan.FromDays from throwing on an age too large
        // for a TimeSpan. No unit or no number fails, and "0d" passes as zero.
        if (days == 0
            || !double.TryParse(text[..unitStart].Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double count)
            || count * days > TimeSpan.MaxValue.TotalDays)
        {
            error = $"'{value}' is not an age – {DurationHint}";
            return false;
        }
        duration = TimeSpan.FromDays(count * days);
        return true;
    }

    // ---- attributes -----------------------------------------------------------------------------

    /// <summary>
    /// A list of attributes, separated by commas or plus signs; one led by ! or - must not be set.
    /// Names are those of <see cref="FileAttributes"/> (hidden, readonly, reparsepoint, ...) or the
    /// letters r, h, s, a, d, c, e, o, t and l (link). The list adds to <paramref name="current"/>.
    /// </summary>
    public static bool TryParseAttributes(string value, SearchAttributeFilter current, out SearchAttributeFilter filter, out string error)
    {
        filter = current;
        error = null;
        // Empty items are dropped, so "h,,s" reads as two; a value of only separators names
        // nothing.
        string[] items = (value ?? string.Empty).Split([',', '+'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (items.Length == 0)
        {
            error = $"'{value}' names no attribute – {AttributeHint}";
            return false;
        }
        foreach (string item in items)
        {
            // Items are never empty here, so item[0] exists. A lone "!" leaves an empty name,
            // which fails below.
            bool forbid = item[0] is '!' or '-';
            string name = forbid ? item[1..].Trim() : item;
            if (!TryParseAttribute(name, out FileAttributes attribute))
            {
                error = $"'{name}' is not an attribute – {AttributeHint}";
                return false;
            }
            // Items apply left to right, starting from current.
            filter = forbid ? filter.Forbid(attribute) : filter.Require(attribute);
        }
        return true;
    }

    private static bool TryParseAttribute(string name, out FileAttributes attribute)
    {
        attribute = name.ToLowerInvariant() switch
        {
            "r" => FileAttributes.ReadOnly,
            "h" => FileAttributes.Hidden,
            "s" => FileAttributes.System,
            "a" => FileAttributes.Archive,
            "d" => FileAttributes.Directory,
            "c" => FileAttributes.Compressed,
            "e" => FileAttributes.Encrypted,
            "o" => FileAttributes.Offline,
            "t" => FileAttributes.Temporary,
            "l" or "link" or "reparse" => FileAttributes.ReparsePoint,
            _ => 0
        };
        if (attribute != 0)
        {
            return true;
        }
        // Names only: Enum.TryParse would take a number as well.
        return name.Length > 0 && char.IsLetter(name[0])
            && Enum.TryParse(name, ignoreCase: true, out attribute)
            && attribute != 0;
    }

    // ---- number ranges --------------------------------------------------------------------------

    /// <summary>A whole number or a range of them: 50, >50, <=3, 10..20, ..20.</summary>
    public static bool TryParseIntRange(string value, out int? min, out int? max, out string error)
    {
        min = max = null;
        error = null;
        string text = value?.Trim() ?? string.Empty;
        if (TrySplitRange(text, out string fromText, out string toText))
        {
            if (fromText.Length > 0)
            {
                if (!TryParseInt(fromText, out int from)) return IntError(value, out error);
                min = from;
            }
            if (toText.Length > 0)
            {
                if (!TryParseInt(toText, out int to)) return IntError(value, out error);
                max = to;
            }
            // Both ends missing, or a reversed range, fails; equal ends give a single number.
            if (min is null && max is null || min > max)
            {
                return IntError(value, out error);
            }
            return true;
        }

        Comparison comparison = ReadComparison(ref text);
        if (!TryParseInt(text, out int number))
        {
            return IntError(value, out error);
        }
        switch (comparison)
        {
            case Comparison.Greater:
                // Greater than int.MaxValue stays at MaxValue instead of overflowing.
                min = number == int.MaxValue ? number : number + 1;
                break;
            case Comparison.GreaterOrEqual:
                min = number;
                break;
            case Comparison.Less:
                // "<0" leaves max at -1, below every number TryParseInt accepts.
                max = number == int.MinValue ? number : number - 1;
                break;
            case Comparison.LessOrEqual:
                max = number;
                break;
            default:
                min = max = number;
                break;
        }
        return true;
    }

    /// <summary>
    /// NumberStyles.Integer takes a leading sign and spaces, so "+5" and "-0" pass, while any
    /// negative value fails.
    /// </summary>
    private static bool TryParseInt(string text, out int number) =>
        int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && number >= 0;

    private static bool IntError(string? value, out string error)
    {
        error = $"'{value}' is not a number – use e.g. 50, >100, <=3 or 10..20";
        return false;
    }

    // ---- common ---------------------------------------------------------------------------------

    /// <summary>Takes a leading comparison sign off the text; none means equal.</summary>
    private static Comparison ReadComparison(ref string text)
    {
        Comparison comparison;
        int length;
        // The two-character signs are tested first, or ">=5" would read as ">" followed by "=5".
        // "=>5" reads "=" and then fails on ">5".
        if (text.StartsWith(">=", StringComparison.Ordinal)) { comparison = Comparison.GreaterOrEqual; length = 2; }
        else if (text.StartsWith("<=", StringComparison.Ordinal)) { comparison = Comparison.LessOrEqual; length = 2; }
        else if (text.StartsWith('>')) { comparison = Comparison.Greater; length = 1; }
        else if (text.StartsWith('<')) { comparison = Comparison.Less; length = 1; }
        else if (text.StartsWith('=')) { comparison = Comparison.Equal; length = 1; }
        else { return Comparison.Equal; }
        text = text[length..].Trim();
        return comparison;
    }

    /// <summary>Splits "from..to" at its two dots; false when the text holds none.</summary>
    private static bool TrySplitRange(string text, out string from, out string to)
    {
        // Only the first ".." splits, so "1...2" gives the ends "1" and ".2".
        int dots = text.IndexOf("..", StringComparison.Ordinal);
        if (dots < 0)
        {
            from = to = null;
            return false;
        }
        from = text[..dots].Trim();
        to = text[(dots + 2)..].Trim();
        return true;
    }
}
