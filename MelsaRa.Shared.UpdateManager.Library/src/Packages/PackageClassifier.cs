/*
 * Maps a package to one UpdateKind by running ordered tests on its DISM release type and name,
 * returning at the first match, so a package meeting several tests takes the earliest. Name tests
 * use either the whole name or the part before the first tilde, all case-insensitively. Two
 * helpers then judge from the kind, and the state, whether it counts as an update and is listed by
 * default.
 */
using System.Text.RegularExpressions;

namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// Names a package's update kind from its DISM ReleaseType and its package name.
/// </summary>
internal static partial class PackageClassifier
{
    internal static UpdateKind Classify(string packageName, PackageReleaseType releaseType)
    {
        // With a null name every name test fails, so only the release-type tests can match.
        var name = packageName ?? string.Empty;
        var tilde = name.IndexOf('~');
        // The prefix is the text before the first '~', or the whole name without one;
        // "Package_for_DotNetRollup_481~abc" gives "Package_for_DotNetRollup_481".
        var prefix = tilde >= 0 ? name[..tilde] : name;

        // Tested first, so a Foundation release type wins even over a Rollup Fix name.
        if (releaseType == PackageReleaseType.Foundation)
        {
            return UpdateKind.Foundation;
        }

        if (releaseType == PackageReleaseType.Product || EditionRegex().IsMatch(name))
        {
            return UpdateKind.Edition;
        }

        // This test uses the full name and needs the tilde right after "Package_for_RollupFix", so
        // "Package_for_RollupFix_X~" does not match here.
        if (name.StartsWith("Package_for_RollupFix~", StringComparison.OrdinalIgnoreCase))
        {
            return UpdateKind.CumulativeUpdate;
        }

        if (prefix.StartsWith("Package_for_ServicingStack", StringComparison.OrdinalIgnoreCase))
        {
            return UpdateKind.ServicingStack;
        }

        if (prefix.StartsWith("Package_for_DotNetRollup", StringComparison.OrdinalIgnoreCase))
        {
            return UpdateKind.DotNetFramework;
        }

        if (name.Contains("-UpdateTargeting-", StringComparison.OrdinalIgnoreCase)
            || prefix.EndsWith("-EKB-Package", StringComparison.OrdinalIgnoreCase))
        {
            return UpdateKind.EnablementPackage;
        }

        if (releaseType == PackageReleaseType.LanguagePack
            || name.Contains("LanguagePack-Package", StringComparison.OrdinalIgnoreCase))
        {
            return UpdateKind.LanguagePack;
        }

        if (releaseType == PackageReleaseType.FeaturePack
            || releaseType == PackageReleaseType.OnDemandPack
            || name.Contains("-FOD-Package", StringComparison.OrdinalIgnoreCase))
        {
            return UpdateKind.FeatureOnDemand;
        }

        if (releaseType == PackageReleaseType.Driver)
        {
            return UpdateKind.Driver;
        }

        // Reached only when no earlier test matched.
        if (releaseType is PackageReleaseType.CriticalUpdate
            or PackageReleaseType.Hotfix
            or PackageReleaseType.SecurityUpdate
            or PackageReleaseType.SoftwareUpdate
            or PackageReleaseType.Update
            or PackageReleaseType.UpdateRollup
            or PackageReleaseType.ServicePack)
        {
            return UpdateKind.Update;
        }

        return UpdateKind.Other;
    }

    /// <summary>
    /// The kinds counted as updates. Edition, Foundation and Other are not among them.
    /// </summary>
    internal static bool IsUpdateKind(UpdateKind kind) => kind < UpdateKind.Foundation;

    /// <summary>
    /// An update kind whose state is neither the default one nor Removed.
    /// </summary>
    internal static bool IsListedByDefault(UpdateKind kind, PackageState state) =>
        IsUpdateKind(kind) && state is not (default(PackageState) or PackageState.Removed);

    /// <summary>
    /// Since \w excludes '-' and '~', "Microsoft-Windows-ProfessionalEdition~" matches but
    /// "Microsoft-Windows-Pro-Edition~" does not.
    /// </summary>
    [GeneratedRegex("^Microsoft-Windows-\\w+Edition~", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EditionRegex();
}
