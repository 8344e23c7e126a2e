using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

/// <summary>
/// The normalized Installed Updates snapshot consumed by export and comparison workflows.
/// </summary>
internal sealed record InstalledUpdatesExport
{
    /// <summary>Schema name for serialized Installed Updates exports.</summary>
    public string Schema { get; init; } = "ooum.installed-updates/1";

    /// <summary>UTC timestamp when this snapshot was generated.</summary>
    public DateTime GeneratedUtc { get; init; }

    /// <summary>Queried target serialized for portable comparison and interchange.</summary>
    public ExportTarget Target { get; init; } = new();

    /// <summary>Operating-system metadata associated with this snapshot.</summary>
    public ExportOs Os { get; init; }

    /// <summary>Timestamp when inventory retrieval was completed.</summary>
    public DateTime RetrievedUtc { get; init; }

    /// <summary>Total package count.</summary>
    public int TotalPackageCount { get; init; }

    /// <summary>Whether all detail pages were retrieved successfully.</summary>
    public bool DetailsComplete { get; init; }

    /// <summary>Whether retrieval detected a pending restart.</summary>
    public bool RestartPending { get; init; }

    /// <summary>Installed update records.</summary>
    public IReadOnlyList<InstalledUpdateExport> Updates { get; init; } = [];
}

/// <summary>
/// Portable target identity.</summary>
internal sealed record ExportTarget
{
    /// <summary>Stable normalized target key.</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>Queried target kind.</summary>
    public UpdateTargetKind Kind { get; init; }

    /// <summary>User-authored target representation for online or native offline targets.</summary>
    public string DisplayPath { get; init; } = string.Empty;
}

/// <summary>
/// Operating-system identity copied from the snapshot under comparison.</summary>
internal sealed record ExportOs
{
    /// <summary>Operating-system version string.</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>Update Build Revision, when available.</summary>
    public int? Ubr { get; init; }

    /// <summary>Windows product name, when known.</summary>
    public string? ProductName { get; init; }

    /// <summary>Windows display version, when known.</summary>
    public string? DisplayVersion { get; init; }

    /// <summary>Windows edition identifier, when known.</summary>
    public string? EditionId { get; init; }

    /// <summary>Operating-system architecture, when known.</summary>
    public string? Architecture { get; init; }

    /// <summary>Source used to gather operating-system data.</summary>
    public OsVersionSource Source { get; init; }
}
