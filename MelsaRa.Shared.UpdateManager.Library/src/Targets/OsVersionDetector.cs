using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Targets;

/// <summary>Determines the version of a Windows installation.</summary>
/// <remarks>
/// Offline there is no registry, but the file version of the kernel gives a usable four-part
/// version <c>10.0.&lt;build&gt;.&lt;UBR&gt;</c>. The package list additionally determines the
/// installed cumulative update. For images the version comes from DISM (<see cref="FromImageInfo"/>).
/// <para>
/// Caveat regarding the kernel file version: feature releases that are switched on by an
/// enablement package keep the kernel on its code base (for example 19041), while the package
/// set names the actually enabled build. <see cref="Refine"/> lifts the build accordingly, in a
/// bounded manner.
/// </para>
/// </remarks>
internal static class OsVersionDetector
{
    /// <summary>Package name of the cumulative update (RollupFix).</summary>
    private const string RollupFixPackageName = "Package_for_RollupFix";

    /// <summary>Common prefix of all enablement packages, regardless of the code base.</summary>
    private const string EnablementPackagePrefix = "Microsoft-Windows-UpdateTargeting-ClientOS-";

    /// <summary>Maximum lift of the kernel build over the code base, in build steps.</summary>
    /// <remarks>
    /// The bound only protects against implausible kernel builds being taken over as the installed build.
    /// </remarks>
    private const int MaximumEnablementLift = 100;

    /// <summary>First build mapped to 25H2.</summary>
    private const int Windows11Version25H2FirstBuild = 26200;

    /// <summary>Last build mapped to 25H2.</summary>
    private const int Windows11Version25H2LastBuild = 26299;

    /// <summary>Builds that an enablement package can name as its target code base.</summary>
    private static readonly (string Label, int Code, int Build)[] EnablementBuilds =
    [
        (string.Empty, 19041, 19042),  // 20H2
        ("21h1", 19041, 19043),
        ("21h2", 19041, 19044),
        ("22h2", 19041, 19045),
        ("SV2Moment4", 22621, 22631),  // 23H2
    ];

    /// <summary>Builds that are code bases of enablement packages.</summary>
    private static readonly int[] EnablementCodeBases = [19041, 22621, 26100];

    /// <summary>
    /// Determines the version from the kernel file version below <paramref name="rootPath"/>.
    /// </summary>
    /// <param name="environment">The access to the file system.</param>
    /// <param name="rootPath">Root of the Windows installation.</param>
    /// <returns>The version from the file versions, or <c>null</c> when no file could be read.</returns>
    internal static OsVersionInfo? FromKernelFiles(ISystemEnvironment environment, string rootPath)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);

        var system32 = Path.Combine(rootPath, "Windows", "System32");
        // ntoskrnl.exe is read first; ntdll.dll is only a fallback when the kernel image yields no
        // version, so both files must be missing or unreadable before null is returned.
        var version = environment.GetFileVersion(Path.Combine(system32, "ntoskrnl.exe"))
            ?? environment.GetFileVersion(Path.Combine(system32, "ntdll.dll"));

        if (version is null)
            return null;

        // A version without a revision component reports -1, so UBR and build are clamped to zero;
        // without this the Version constructor would throw on a negative part.
        var ubr = Math.Max(version.Revision, 0);

        return new OsVersionInfo
        {
            Version = new Version(version.Major, version.Minor, Math.Max(version.Build, 0), ubr),
            Ubr = ubr,
            // The file version of an enablement code base names the code base, not the
            // installed feature release, so no display version is derived from it;
            // Refine() lifts it with the package set when one exists.
            DisplayVersion = IsEnablementCodeBase(version.Build)
                ? null
                : GetDisplayVersion(version.Build),
            Source = OsVersionSource.KernelFileVersion,
        };
    }

    /// <summary>
    /// Builds an image information instance into an <see cref="OsVersionInfo"/>.
    /// </summary>
    /// <param name="image">Image information as returned by DISM.</param>
    /// <returns>The version including UBR when one is available.</returns>
    internal static OsVersionInfo FromImageInfo(DismImageInfo image)
    {
        ArgumentNullException.ThrowIfNull(image);

        // An image without a product version becomes 0.0.0, which maps to no display version and
        // does not fail the constructor.
        var imageVersion = image.ProductVersion ?? new Version(0, 0);
        // The DISM service pack build carries the UBR for images, so it becomes both the revision
        // and Ubr.
        var ubr = Math.Max(image.SpBuild, 0);

        return new OsVersionInfo
        {
            Version = new Version(
                Math.Max(imageVersion.Major, 0),
                Math.Max(imageVersion.Minor, 0),
                Math.Max(imageVersion.Build, 0),
                ubr),
            Ubr = ubr,
            ProductName = string.IsNullOrWhiteSpace(image.ProductName) ? null : image.ProductName,
            DisplayVersion = GetDisplayVersion(imageVersion.Build),
            EditionId = string.IsNullOrWhiteSpace(image.EditionId) ? null : image.EditionId,
            Architecture = GetArchitecture(image.Architecture),
            Source = OsVersionSource.ImageInfo,
        };
    }

    /// <summary>
    /// Lifts the version by means of the installed packages to the installed cumulative update.
    /// </summary>
    /// <param name="os">The version determined so far (<c>null</c> when unknown).</param>
    /// <param name="packages">The packages of the target.</param>
    /// <returns>
    /// The version with the build of the installed cumulative update and <see cref="OsVersionSource.CumulativeUpdatePackage"/>;
    /// when no such package exists, <paramref name="os"/> unchanged apart from a missing architecture.
    /// </returns>
    /// <remarks>
    /// The source is the <c>Package_for_RollupFix</c> with the highest version. Installed
    /// enablement packages lift the build of its code base to the enabled feature build.
    /// </remarks>
    internal static OsVersionInfo? Refine(OsVersionInfo? os, IEnumerable<InstalledUpdate> packages)
    {
        ArgumentNullException.ThrowIfNull(packages);

        Version? installedUpdateVersion = null;
        var servicingArchitecture = (string?)null;
        var containingEnablementPackages = new List<PackageIdentity>();

        foreach (var update in packages)
        {
            if (update.Identity is not { } identity)
                continue;

            // The architecture is taken from the first foundation package that names one,
            // regardless of its install state, because it describes the servicing stack rather
            // than an installed update.
            if (update.Kind == UpdateKind.Foundation && identity.Architecture is { Length: > 0 } && servicingArchitecture is null)
                servicingArchitecture = identity.Architecture;

            // Only installed or superseding-target packages count; staged or absent packages must
            // not lift the version.
            if (update.State is not (PackageState.Installed or PackageState.SuperTarget))
                continue;

            if (identity.Name.Equals(RollupFixPackageName, StringComparison.OrdinalIgnoreCase) && identity.Version is not null)
            {
                // Several RollupFix packages can be installed at once; only the highest version
                // describes the current cumulative update.
                if (installedUpdateVersion is null || identity.Version > installedUpdateVersion)
                    installedUpdateVersion = identity.Version;
            }
            else if (identity.Name.StartsWith(EnablementPackagePrefix, StringComparison.OrdinalIgnoreCase))
            {
                containingEnablementPackages.Add(identity);
            }
        }

        if (installedUpdateVersion is null)
        {
            // Without a cumulative update the version stays as it was and only a missing
            // architecture is filled in, so the source is not changed to CumulativeUpdatePackage.
            return os is not null && os.Architecture is null && servicingArchitecture is not null
                ? os with { Architecture = servicingArchitecture }
                : os;
        }

        // The RollupFix package version encodes the code base build as major and the UBR as minor,
        // for example 19041.5247 gives build 19041 and UBR 5247 before any enablement lift.
        var baseBuild = installedUpdateVersion.Major;
        var build = GetEnabledBuild(baseBuild, containingEnablementPackages);

        // The kernel build serves as lower bound when it lies above the enabled build and
        // at most MaximumEnablementLift above the code base.
        if (os is not null && os.Version.Build > build && os.Version.Build - baseBuild is > 0 and <= MaximumEnablementLift)
            build = os.Version.Build;

        var ubr = Math.Max(installedUpdateVersion.Minor, 0);
        var currentMajor = os?.Version.Major ?? 10;
        var currentMinor = os?.Version.Minor ?? 0;

        // A build that stays on a known code base while an unknown enablement package is
        // present names the code base, not an installed feature release; no display version
        // is derived for it.
        var isCodeBaseBuild = build == baseBuild
            && IsEnablementCodeBase(baseBuild)
            && HasUnknownEnablementPackage(baseBuild, containingEnablementPackages);
        // A display version already found for the same build is kept, unless the build is only a
        // code base with an unknown enablement package and the version came from a known source.
        var displayVersion = os is not null && os.Version.Build == build && os.DisplayVersion is not null
            && (!isCodeBaseBuild || os.Source is OsVersionSource.Unknown)
                ? os.DisplayVersion
                : isCodeBaseBuild ? null : GetDisplayVersion(build);

        return new OsVersionInfo
        {
            // Major/minor are taken from the version determined so far (10.0 when unknown);
            // only build/UBR describe the installed update.
            Version = new Version(currentMajor, currentMinor, build, ubr),
            Ubr = ubr,
            ProductName = os?.ProductName,
            DisplayVersion = displayVersion,
            EditionId = os?.EditionId,
            Architecture = servicingArchitecture ?? os?.Architecture,
            Source = OsVersionSource.CumulativeUpdatePackage,
        };
    }

    /// <summary>
    /// Returns the highest build of the code base that one of the enablement packages justifies.
    /// </summary>
    private static int GetEnabledBuild(int baseBuild, IReadOnlyList<PackageIdentity> enablementPackages)
    {
        // Starting from the code base means the result is never below it, and with no matching
        // package the code base itself is returned.
        var build = baseBuild;

        foreach (var package in enablementPackages)
            foreach (var (label, code, candidate) in EnablementBuilds)
                if (code == baseBuild && candidate > build && IsEnablementPackage(package.Name, label))
                    build = candidate;

        return build;
    }

    /// <summary>
    /// Whether <paramref name="build"/> names a code base of the enablement packages rather
    /// than an enabled feature.
    /// </summary>
    private static bool IsEnablementCodeBase(int build)
        => Array.IndexOf(EnablementCodeBases, build) >= 0;

    /// <summary>
    /// Whether <paramref name="enablementPackages"/> contain an enablement package that none of
    /// the known labels of the code base <paramref name="baseBuild"/> claims.
    /// </summary>
    private static bool HasUnknownEnablementPackage(int baseBuild, IReadOnlyList<PackageIdentity> enablementPackages)
    {
        foreach (var package in enablementPackages)
        {
            // "EKB-" directly after the prefix or after a label marks an enablement package.
            var marker = package.Name[EnablementPackagePrefix.Length..];
            if (!marker.StartsWith("EKB-", StringComparison.OrdinalIgnoreCase)
                && !marker.Contains("-EKB-", StringComparison.OrdinalIgnoreCase))
                continue;

            var claimed = false;

            foreach (var (label, code, _) in EnablementBuilds)
            {
                if (code == baseBuild && IsEnablementPackage(package.Name, label))
                {
                    claimed = true;
                    break;
                }
            }

            // One unclaimed enablement package is enough to treat the build as unknown, so the
            // loop stops at the first one.
            if (!claimed)
                return true;
        }

        return false;
    }

    private static bool IsEnablementPackage(string name, string label)
    {
        // An empty label yields the prefix followed directly by "EKB-", which is how the entry
        // without a label is matched.
        var nameBase = EnablementPackagePrefix + (label.Length > 0 ? label + "-" : string.Empty) + "EKB-";

        if (!name.StartsWith(nameBase, StringComparison.OrdinalIgnoreCase))
            return false;

        var tail = name[nameBase.Length..];

        // Only the exact tails Package and Wrapper-Package match, so other packages sharing the
        // prefix do not count as enablement packages.
        return tail.Equals("Package", StringComparison.OrdinalIgnoreCase)
            || tail.Equals("Wrapper-Package", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Determines the display version from the build: the 25H2 range here, everything below it via the SystemInfo mapping.
    /// </summary>
    internal static string? GetDisplayVersion(int build)
    {
        // The 25H2 range is checked here first, because the shared mapping table covers only
        // builds below it.
        if (build is >= Windows11Version25H2FirstBuild and <= Windows11Version25H2LastBuild)
            return "25H2";

        // Builds beyond the 25H2 range have no known name.
        if (build > Windows11Version25H2LastBuild)
            return null;

        foreach (var mapping in SystemInfo.Windows10VersionMappings)
        {
            // The first mapping whose inclusive range contains the build decides, so overlapping
            // entries resolve in table order.
            if (build < mapping.MinBuild || build > mapping.MaxBuild)
                continue;

            // An empty mapping entry means "known build, no public name".
            return string.IsNullOrWhiteSpace(mapping.Version) ? null : mapping.Version;
        }

        return null;
    }

    /// <summary>
    /// Maps the DISM processor architecture to the architecture names as dism.exe reports them.
    /// </summary>
    internal static string? GetArchitecture(DismProcessorArchitecture architecture) => architecture switch
    {
        DismProcessorArchitecture.X86 => "x86",
        DismProcessorArchitecture.Amd64 => "amd64",
        DismProcessorArchitecture.Arm => "arm",
        DismProcessorArchitecture.Arm64 => "arm64",
        DismProcessorArchitecture.Neutral => "neutral",
        _ => null,
    };
}
