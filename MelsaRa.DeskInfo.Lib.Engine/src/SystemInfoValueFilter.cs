/*
 * Decides whether an identity string is a placeholder and, if not, returns it trimmed.
 * ShouldFilterValue trims its input and rejects blank text, case-insensitive matches against a
 * fixed list of generic defaults, runs made only of '?', only of '0' or only of '1', and anything
 * one character long. The two wrappers call it and return either the trimmed text or, for a
 * placeholder, an empty string or null.
 */
namespace MelsaRa.DeskInfo.Lib.Engine;

internal static class SystemInfoValueFilter
{
    /// <summary>
    /// Compared with OrdinalIgnoreCase, so lookups match in any letter case; a repeated entry does
    /// not throw, since HashSet.Add in the initializer just returns false.
    /// </summary>
    private static readonly HashSet<string> _genericPatterns = new(StringComparer.OrdinalIgnoreCase)
    {
        // OEM placeholder patterns
        "System manufacturer",
        "To be filled by O.E.M.",
        "To Be Filled By O.E.M.",
        "OEM",
        "O.E.M.",
        "Default string",
        "Default String",
        "Not Specified",
        "Not Available",
        "N/A",
        "NA",
        "None",
        "Unknown",

        // Generic system identifiers
        "System Product Name",
        "System product name",
        "System Name",
        "System name",
        "Product Name",
        "System Serial Number",
        "System serial number",
        "Serial Number",

        // Placeholder numeric patterns
        "0",
        "00000000",
        "0000000000",
        "123456789",
        "ABCDEFGH",

        // Default motherboard patterns
        "Default",
        "None",

        // Motherboard placeholders
        "Base Board Manufacturer",
        "Base Board Product Name",
        "Base Board Serial Number",
        "BaseBoard Manufacturer",
        "BaseBoard Product Name",
        "BaseBoard Serial Number"
    };

    public static bool ShouldFilterValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        // Trimming before the lookup lets padded text such as " N/A " match the list.
        var trimmedValue = value.Trim();

        // Check for exact matches in our generic patterns list
        if (_genericPatterns.Contains(trimmedValue))
        {
            return true;
        }

        // Filter out single repeated characters (like "?????", "0000000000", "1111111111")
        if (trimmedValue.Length > 0 && trimmedValue.All(c => c == '?'))
        {
            return true;
        }

        // Catches runs of any length that are not listed, e.g. " 0000 " trims to "0000", misses
        // the set and is filtered here.
        if (trimmedValue.Length > 0 && (trimmedValue.All(c => c == '0') || trimmedValue.All(c => c == '1')))
        {
            return true;
        }

        // Filter out very short meaningless values
        return trimmedValue.Length <= 1;
    }

    public static string FilterValue(string value)
        => ShouldFilterValue(value) ? string.Empty : value?.Trim() ?? string.Empty;

    /// <summary>
    /// Same decision as FilterValue, but a placeholder yields null, so callers can treat it as
    /// absent rather than empty.
    /// </summary>
    public static string? FilterValueOrNull(string value)
        => ShouldFilterValue(value) ? null : value?.Trim();
}
