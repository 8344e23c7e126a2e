using System;
using System.Collections.Generic;
using MelsaRa.DiskCommander.WinApp.ViewModels;

namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

/// <summary>The result of a snapshot comparison: its summary numbers and its per-folder / file changes.</summary>
public sealed class SnapshotComparisonReport
{
    /// <summary>When the older snapshot was taken (null when its date can't be read).</summary>
    public DateTime? OlderDate { get; init; }

    /// <summary>When the newer snapshot was taken (null when its date can't be read).</summary>
    public DateTime? NewerDate { get; init; }

    /// <summary>Display name of the older snapshot.</summary>
    public string OlderName { get; init; } = string.Empty;

    /// <summary>Display name of the newer snapshot.</summary>
    public string NewerName { get; init; } = string.Empty;

    /// <summary>The roll-up statistics of the comparison.</summary>
    public ComparisonStatistics Statistics { get; init; } = new();

    /// <summary>The per-folder / per-file change rows.</summary>
    public IReadOnlyList<ComparisonItemVM> Items { get; init; } = System.Array.Empty<ComparisonItemVM>();

    /// <summary>How the source locations of the two snapshots relate.</summary>
    public string ScopeText { get; init; } = string.Empty;
}
