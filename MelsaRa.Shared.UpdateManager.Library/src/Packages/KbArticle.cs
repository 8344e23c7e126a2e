using System.Text.RegularExpressions;

namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// Finds Microsoft Knowledge Base article numbers in file names and normalizes them to the same
/// <c>KBnnnnnnn</c> id that <c>DISM /get-packages</c> reports.
/// </summary>
public static partial class KbArticle
{
    /// <summary>
    /// Normalizes text that consists of a single article number into <c>KBnnnnnnn</c>.
    /// Accepts <c>KB5012170</c>, <c>kb 5012170</c> and a bare <c>5012170</c>.
    /// </summary>
    public static bool TryNormalize(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? kbArticleId)
    {
        kbArticleId = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // The pattern is anchored and allows surrounding whitespace, so " kb 5012170 " normalizes
        // but "KB5012170.msu" does not.
        var match = WholeIdRegex().Match(text);
        if (!match.Success)
        {
            return false;
        }

        kbArticleId = "KB" + match.Groups[1].Value;
        return true;
    }

    /// <summary>Every distinct article number embedded in a file name or dialog text, in order of appearance.</summary>
    public static IReadOnlyList<string> FindAll(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<string>();
        }

        var found = new List<string>();
        foreach (Match match in SearchRegex().Matches(text))
        {
            var id = "KB" + match.Groups[1].Value;
            // Linear Contains keeps first-appearance order; the ids all share the "KB" prefix, so
            // letter case of the source does not split duplicates.
            if (!found.Contains(id))
            {
                found.Add(id);
            }
        }

        return found;
    }

    /// <summary>The support.microsoft.com page for <paramref name="kbArticleId"/>.</summary>
    public static Uri GetSupportUri(string kbArticleId)
    {
        if (!TryNormalize(kbArticleId, out var normalized))
        {
            throw new ArgumentException("Not a KB article id.", nameof(kbArticleId));
        }

        // Drops the "KB" prefix, so KB5012170 maps to /help/5012170.
        return new Uri("https://support.microsoft.com/help/" + normalized[2..]);
    }

    /// <summary>
    /// The article id named in a support.microsoft.com URL, or null when the URL names none.
    /// </summary>
    internal static string? FromSupportUrl(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var match = SupportUrlRegex().Match(text);
        // Matches /help/, /kb/ or ?kbid= forms, with or without a locale segment such as en-us/.
        return match.Success ? "KB" + match.Groups[1].Value : null;
    }

    /// <summary>
    /// The lookarounds stop matches inside a longer token, such as "XKB5012170" or a ninth digit.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])KB\s?([0-9]{6,8})(?![0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SearchRegex();

    [GeneratedRegex(@"^\s*(?:KB\s?)?([0-9]{6,8})\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WholeIdRegex();

    [GeneratedRegex(@"support\.microsoft\.com/(?:[a-z]{2}-[a-z]{2}/)?(?:(?:help|kb)/|\?kbid=)([0-9]{6,8})(?![0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SupportUrlRegex();
}
