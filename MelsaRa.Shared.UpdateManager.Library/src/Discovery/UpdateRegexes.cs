using System.Text.RegularExpressions;

namespace MelsaRa.Shared.UpdateManager.Library.Discovery;

/// <summary>
/// Source-generated regexes for the update-detail parser and its callers.
/// </summary>
public static partial class UpdateRegexes
{
    /// <summary>
    /// The lookarounds reject only letters next to "ssu", so digits, hyphens or underscores still
    /// count as boundaries: "KB1-ssu-x64" matches, "assumed" does not. "servicingstack" matches
    /// anywhere in the text.
    /// </summary>
    [GeneratedRegex(@"(?<![a-z])ssu(?![a-z])|servicingstack", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex ServicingStack();

    /// <summary>
    /// Same letter-only boundary rule as ServicingStack: "ndp48" matches because a digit follows,
    /// but "endpoint" does not.
    /// </summary>
    [GeneratedRegex(@"(?<![a-z])ndp(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex DotNetPackage();
}
