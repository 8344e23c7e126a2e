/*
 * Immutable export record for one installed update package: its name and article identifiers,
 * state, install time, release and update kind, restart and removal hints, supersession, product
 * and support metadata, plus attached properties and features. The list members default to empty
 * arrays, so a record built without them still yields empty lists.
 */
using System;
using System.Collections.Generic;
using MelsaRa.Shared.UpdateManager.Library.Packages;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

internal sealed record InstalledUpdateExport
{
    public string PackageName { get; init; } = string.Empty;
    public string? DisplayName { get; init; }
    public string? KbArticleId { get; init; }
    public IReadOnlyList<string> RelatedKbArticleIds { get; init; } = Array.Empty<string>();
    public PackageState State { get; init; }
    public DateTime? InstalledUtc { get; init; }
    public PackageReleaseType ReleaseType { get; init; }
    public UpdateKind Kind { get; init; }
    public string? Description { get; init; }
    public RestartBehavior Restart { get; init; }
    public RemovalHint Removal { get; init; }
    public string? SupersededBy { get; init; }
    public string? ProductName { get; init; }
    public string? ProductVersion { get; init; }
    public string? Company { get; init; }
    public string? InstallClient { get; init; }
    public string? SupportInformation { get; init; }
    public string? CapabilityId { get; init; }
    /// <summary>
    /// Set separately by whoever builds the record; nothing here derives it from Properties or
    /// Features.
    /// </summary>
    public bool HasDetails { get; init; }
    public IReadOnlyList<ExportProperty> Properties { get; init; } = Array.Empty<ExportProperty>();
    public IReadOnlyList<ExportFeature> Features { get; init; } = Array.Empty<ExportFeature>();
}
