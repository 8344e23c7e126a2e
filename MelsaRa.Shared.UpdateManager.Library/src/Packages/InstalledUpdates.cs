/*
 * Immutable records describe installed updates on a target: InstalledUpdate holds one package's
 * metadata, InstalledUpdateList bundles those with the target, OS info and retrieval time, and
 * InstalledUpdateQuery and InstallOptions carry option flags. Changed copies are made through
 * init-only properties and with-expressions, and no logic runs beyond two flags computed from
 * State.
 */
using System.Diagnostics.CodeAnalysis;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.Packages;

public sealed record InstalledUpdate
{
    public required string PackageName { get; init; }
    public PackageIdentity? Identity { get; init; }
    public string? KbArticleId { get; init; }
    /// <summary>
    /// Collection properties default to empty arrays, so an instance built without setting them
    /// yields no items instead of null.
    /// </summary>
    public IReadOnlyList<string> RelatedKbArticleIds { get; init; } = Array.Empty<string>();
    public string? DisplayName { get; init; }
    public string? Description { get; init; }
    public UpdateKind Kind { get; init; }
    public PackageReleaseType ReleaseType { get; init; }
    public PackageState State { get; init; }
    public DateTimeOffset? InstalledUtc { get; init; }
    public RestartBehavior Restart { get; init; }
    public RemovalHint Removal { get; init; }
    public string? SupersededBy { get; init; }
    public string? ProductName { get; init; }
    public string? ProductVersion { get; init; }
    public string? Company { get; init; }
    public string? InstallClient { get; init; }
    public string? SupportInformation { get; init; }
    public string? CapabilityId { get; init; }
    public IReadOnlyList<PackageProperty> Properties { get; init; } = Array.Empty<PackageProperty>();
    public IReadOnlyList<PackageFeature> Features { get; init; } = Array.Empty<PackageFeature>();
    public bool HasDetails { get; init; }

    /// <summary>
    /// Both flags are read from State on each access, so a with-expression that changes State
    /// updates them too.
    /// </summary>
    public bool IsSuperseded => State == PackageState.Superseded;
    public bool IsPending => State is PackageState.UninstallPending or PackageState.InstallPending;
}

public sealed record InstalledUpdateList
{
    public required UpdateTarget Target { get; init; }
    public OsVersionInfo? Os { get; init; }
    public IReadOnlyList<InstalledUpdate> Updates { get; init; } = Array.Empty<InstalledUpdate>();
    public int TotalPackageCount { get; init; }
    public bool DetailsComplete { get; init; }
    public bool RestartPending { get; init; }
    public DateTimeOffset RetrievedUtc { get; init; }
}

public sealed record InstalledUpdateQuery
{
    public bool IncludeAllPackages { get; init; }
    /// <summary>
    /// Details load by default, so an empty query loads details without refreshing them and without
    /// IncludeAllPackages.
    /// </summary>
    public bool LoadDetails { get; init; } = true;
    public bool RefreshDetails { get; init; }
}

public sealed record InstallOptions
{
    /// <summary>
    /// Three of these flags default to true, so new InstallOptions() pre-checks, orders packages
    /// and continues on error, while PreventPending stays false.
    /// </summary>
    public bool PreCheck { get; init; } = true;
    public bool OrderPackages { get; init; } = true;
    public bool PreventPending { get; init; }
    public ApplicabilityUnknownPolicy WhenApplicabilityUnknown { get; init; }
    public bool ContinueOnError { get; init; } = true;
}
