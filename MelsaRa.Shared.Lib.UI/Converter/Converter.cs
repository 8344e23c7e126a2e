using System.Globalization;

namespace MelsaRa.Shared.Lib.UI.Converter;

/// <summary>
/// Formats byte sizes and numbers for display, in the current culture. Sizes are binary: each
/// unit is 1024 of the one before.
/// </summary>
public static class Converter
{
    /// <summary>Unit names by scale: 1024^index bytes.</summary>
    internal static readonly string[] Units = ["Bytes", "KB", "MB", "GB", "TB", "PB", "EB"];

    /// <summary>
    /// The size with <paramref name="digits"/> decimals in the largest unit that keeps the value at
    /// 1 or above ("1.50 GB"); plain bytes have no decimals ("512 Bytes"). With
    /// <paramref name="trimTrailingZeros"/> the trailing zeros of the decimals are left out ("1.5 GB",
    /// "2 GB"). A negative size gives null.
    /// </summary>
    public static string? ConvertBytes(long bytes, int digits, bool trimTrailingZeros)
    {
        return bytes < 0 ? null : ConvertBytes((ulong)bytes, digits, trimTrailingZeros);
    }

    /// <summary>The size with two decimals at most, trailing zeros left out ("1.5 GB").</summary>
    public static string? ConvertBytes(long bytes) => ConvertBytes(bytes, 2, true);

    /// <inheritdoc cref="ConvertBytes(long, int, bool)"/>
    public static string? ConvertBytes(ulong bytes, int digits, bool trimTrailingZeros)
    {
        digits = Math.Clamp(digits, 0, 15);
        int scale = ScaleOf(bytes, 0);
        if (scale == 0)
        {
            return bytes.ToString("N0", CultureInfo.CurrentCulture) + " " + Units[0];
        }

        double value = bytes / Math.Pow(1024, scale);
        string format = trimTrailingZeros ? "#,##0." + new string('#', digits) : "N" + digits.ToString(CultureInfo.InvariantCulture);
        string text = value.ToString(format, CultureInfo.CurrentCulture);
        // Rounding can carry the value up to the next unit: 1023.996 KB with two decimals is
        // shown as 1 MB, not as 1,024.00 KB.
        if (scale < Units.Length - 1 && Math.Round(value, digits) >= 1024)
        {
            value /= 1024;
            scale++;
            text = value.ToString(format, CultureInfo.CurrentCulture);
        }

        return text + " " + Units[scale];
    }

    /// <summary>The exact number of bytes with group separators, followed by the unit when asked: "1,048,576 Bytes".</summary>
    public static string ConvertBytesPlain(ulong bytes, bool withUnit)
    {
        string text = bytes.ToString("N0", CultureInfo.CurrentCulture);
        return withUnit ? text + " " + Units[0] : text;
    }

    /// <summary>
    /// The scale (power of 1024) and unit name that fit the value, so that several values can be
    /// shown in one common unit: 3 and "GB" for 5 GiB. The scale is never below
    /// <paramref name="minScale"/>.
    /// </summary>
    public static KeyValuePair<long, string> GetScaleAndText(long bytes, int minScale = 0)
    {
        int scale = ScaleOf(bytes < 0 ? 0UL : (ulong)bytes, minScale);
        return new KeyValuePair<long, string>(scale, Units[scale]);
    }

    /// <summary>The number with group separators and no decimals: "1,234,567".</summary>
    public static string PrettyNumberConverter(long number)
    {
        return number.ToString("N0", CultureInfo.CurrentCulture);
    }

    private static int ScaleOf(ulong bytes, int minScale)
    {
        int scale = 0;
        while (scale < Units.Length - 1 && bytes >= 1024)
        {
            bytes /= 1024;
            scale++;
        }

        return Math.Clamp(Math.Max(scale, minScale), 0, Units.Length - 1);
    }
}
