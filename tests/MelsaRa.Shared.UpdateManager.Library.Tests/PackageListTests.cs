/*
 * Tests how DISM package records become update entries. PackageMapper turns each record into a
 * kind, state, install time and version. SupersedenceResolver links an older cumulative update to
 * the newer one of its family. PackageClassifier decides which kind and state combinations are
 * listed by default. OsVersionDetector refines a kernel file version from the installed cumulative
 * package and an enablement package name. The first two tests share a fixed listing of seven
 * records, all with the same install time.
 */
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Tests;

/// <summary>A DISM package list as the installed-updates view maps, links and classifies it.</summary>
public sealed class PackageListTests
{
    /// <summary>
    /// The time has an unspecified kind. The mapped InstalledUtc is checked against the same clock
    /// time at offset zero.
    /// </summary>
    private static DismPackage Package(string name, DismPackageFeatureState state, DismReleaseType type = DismReleaseType.Update)
        => new() { PackageName = name, PackageState = state, ReleaseType = type, InstallTime = new DateTime(2024, 4, 10, 7, 0, 0) };

    /// <summary>
    /// The two RollupFix entries differ only in their version field, so they form one family, with
    /// build revision 3296 older than 3447.
    /// </summary>
    private static readonly DismPackage[] Listing =
    [
        Package("Package_for_RollupFix~31bf3856ad364e35~amd64~~22621.3296.1.5", DismPackageFeatureState.Superseded, DismReleaseType.SecurityUpdate),
        Package("Package_for_RollupFix~31bf3856ad364e35~amd64~~22621.3447.1.7", DismPackageFeatureState.Installed, DismReleaseType.SecurityUpdate),
        Package("Package_for_ServicingStack_3447~31bf3856ad364e35~amd64~~22621.3447.1.2", DismPackageFeatureState.Installed),
        Package("Package_for_DotNetRollup_481~31bf3856ad364e35~amd64~~10.0.9236.1", DismPackageFeatureState.UninstallPending),
        Package("Microsoft-Windows-Foundation-Package~31bf3856ad364e35~amd64~~10.0.22621.1", DismPackageFeatureState.Installed, DismReleaseType.Foundation),
        Package("Microsoft-Windows-LanguageFeatures-Basic-de-de-Package~31bf3856ad364e35~amd64~~10.0.22621.1", DismPackageFeatureState.Installed, DismReleaseType.OnDemandPack),
        Package("Package_for_KB5000001~31bf3856ad364e35~amd64~~10.0.1.0", DismPackageFeatureState.Removed),
    ];

    [Fact]
    public void PackagesAreMappedLinkedToTheirSuccessorAndListed()
    {
        var mapped = Listing.Select(package => PackageMapper.FromPackage(package)).ToArray();
        var resolved = SupersedenceResolver.Resolve(mapped);

        Assert.Equal(
            [UpdateKind.CumulativeUpdate, UpdateKind.CumulativeUpdate, UpdateKind.ServicingStack, UpdateKind.DotNetFramework, UpdateKind.Foundation, UpdateKind.FeatureOnDemand, UpdateKind.Update],
            mapped.Select(update => update.Kind));
        Assert.Equal(PackageState.Superseded, mapped[0].State);
        Assert.Equal(new DateTimeOffset(2024, 4, 10, 7, 0, 0, TimeSpan.Zero), mapped[1].InstalledUtc);
        // The version equals the last tilde-separated field of the package name.
        Assert.Equal(new Version(22621, 3447, 1, 7), mapped[1].Identity?.Version);

        // Only the older cumulative update is superseded, by the newer one of its family.
        Assert.Equal(Listing[1].PackageName, resolved[0].SupersededBy);
        // Every other entry, including the newer rollup, has no successor.
        Assert.All(resolved.Skip(1), update => Assert.Null(update.SupersededBy));

        // Stack, .NET and cumulative updates are listed by default; a foundation, a feature and a removed package are not.
        Assert.Equal(
            [true, true, true, true, false, true, false],
            mapped.Select(update => PackageClassifier.IsListedByDefault(update.Kind, update.State)));
        // Removal hints for the first four records and the removed one. The servicing stack is
        // probably permanent, and the pending uninstall waits for a restart.
        Assert.Equal(
            [RemovalHint.Removable, RemovalHint.Removable, RemovalHint.ProbablyPermanent, RemovalHint.PendingRestart, RemovalHint.Removable],
            mapped.Take(4).Append(mapped[6]).Select(update => update.Removal));
    }

    [Fact]
    public void APartiallyInstalledNewerPackageStillSupersedesTheOlderOne()
    {
        // Only two records are passed: the superseded older rollup, and the newer rollup's name in
        // the partially installed state.
        var resolved = SupersedenceResolver.Resolve(
        [
            PackageMapper.FromPackage(Listing[0]),
            PackageMapper.FromPackage(Package(Listing[1].PackageName, DismPackageFeatureState.PartiallyInstalled)),
        ]);

        Assert.Equal(Listing[1].PackageName, resolved[0].SupersededBy);
    }

    [Fact]
    public void CumulativePackageLiftsTheKernelVersion()
    {
        var kernel = new OsVersionInfo { Version = new Version(10, 0, 19041, 1), Source = OsVersionSource.KernelFileVersion };
        var packages = new[]
        {
            PackageMapper.FromPackage(Package("Package_for_RollupFix~31bf3856ad364e35~amd64~~19041.4291.1.7", DismPackageFeatureState.Installed)),
            PackageMapper.FromPackage(Package("Package_for_RollupFix~31bf3856ad364e35~amd64~~19041.4170.1.5", DismPackageFeatureState.Superseded)),
            PackageMapper.FromPackage(Package("Microsoft-Windows-UpdateTargeting-ClientOS-22H2-EKB-Package~31bf3856ad364e35~amd64~~10.0.19041.1", DismPackageFeatureState.Installed)),
        };

        // The kernel reports build 19041 with revision 1. The installed rollup 4291 is used rather
        // than the superseded 4170, and the 22H2 enablement package is present.
        var refined = OsVersionDetector.Refine(kernel, packages);

        // Together these give 10.0.19045.4291.
        Assert.Equal(new Version(10, 0, 19045, 4291), refined?.Version);
        Assert.Equal("22H2", refined?.DisplayVersion);
        // The source records that the version now comes from a cumulative update package rather
        // than the kernel file.
        Assert.Equal(OsVersionSource.CumulativeUpdatePackage, refined?.Source);
    }
}
