namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// Wildcard matching of names and paths, as Windows compares them: ignoring case, <c>*</c>
/// for any run of characters (separators included, so <c>C:\Temp\*</c> matches everything
/// below C:\Temp) and <c>?</c> for one character.
/// </summary>
public static class StringEx
{
    private static readonly char[] DefaultWildcards = ['*', '?'];

    /// <summary>Whether the text contains one of the wildcards (<c>*</c> and <c>?</c> when none are given).</summary>
    public static bool HasWildcards(this string? text, params char[]? wildcards)
    {
        return !string.IsNullOrEmpty(text)
               && text.IndexOfAny(wildcards is { Length: > 0 } ? wildcards : DefaultWildcards) >= 0;
    }

    /// <summary>Whether the whole text matches the wildcard pattern; a null text or pattern never matches.</summary>
    public static bool IsMatch(this string? text, string? pattern)
    {
        if (text == null || pattern == null)
        {
            return false;
        }

        int t = 0, p = 0;
        int starPattern = -1, starText = 0;
        while (t < text.Length)
        {
            if (p < pattern.Length && pattern[p] == '*')
            {
                // Remember the star: on a later mismatch it takes one more character.
                starPattern = p++;
                starText = t;
            }
            else if (p < pattern.Length && (pattern[p] == '?' || EqualsIgnoreCase(pattern[p], text[t])))
            {
                p++;
                t++;
            }
            else if (starPattern >= 0)
            {
                p = starPattern + 1;
                t = ++starText;
            }
            else
            {
                return false;
            }
        }
        while (p < pattern.Length && pattern[p] == '*')
        {
            p++;
        }
        return p == pattern.Length;
    }

    /// <summary>
    /// A pattern with wildcards must match the whole text; one without is looked for anywhere
    /// in it. Case is ignored either way.
    /// </summary>
    public static bool IsMatchOrContains(this string? text, string? pattern)
    {
        if (text == null || pattern == null)
        {
            return false;
        }
        return pattern.HasWildcards() ? text.IsMatch(pattern) : text.Contains(pattern, StringComparison.OrdinalIgnoreCase);
    }

    private static bool EqualsIgnoreCase(char a, char b) => a == b || char.ToUpperInvariant(a) == char.ToUpperInvariant(b);
}
