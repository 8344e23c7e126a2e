/*
 * Holds one immutable snapshot of state as a sealed record whose properties are all init-only. A
 * changed state is a new instance, often made with a with expression, which copies every property
 * not named, so any holder of an older snapshot keeps its values.
 */
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.UI.Models;

namespace MelsaRa.UpdateManager.WinApp.UI.Support;

/// <summary>
/// Record equality compares each property, but the collection properties compare by reference, so
/// two states whose lists hold equal items in different instances are not equal.
/// </summary>
internal sealed record PreviewState
{
    /// <summary>
    /// Non-nullable reference properties start as a new object or an empty collection, so a
    /// default-constructed state holds no null in them.
    /// </summary>
    public EngineEnvironment Environment { get; init; } = new();
    public IReadOnlyList<TargetItem> Targets { get; init; } = [];
    public TargetItem? Target { get; init; }
    public IReadOnlyList<MountedImageTarget> Orphans { get; init; } = [];
    public LiveRestartState LiveRestart { get; init; } = new();
    public WuStatus WuStatus { get; init; } = new();
    /// <summary>
    /// Task and Step have no initializer, so they hold their type's default value until set.
    /// </summary>
    public UmTask Task { get; init; }
    public FlowStep Step { get; init; }
    public InstalledUpdateList? Installed { get; init; }
    public bool InstalledDetailsPending { get; init; }
    public bool DetailsIncomplete { get; init; }

    public IReadOnlyCollection<string> CheckedItems { get; init; } = [];
    public IReadOnlyCollection<string> ExpandedItems { get; init; } = [];
    public string FilterText { get; init; } = string.Empty;
    public bool ShowSuperseded { get; init; }
    public IReadOnlyList<PreviewQueueFile> Queue { get; init; } = [];
    /// <summary>
    /// Null is allowed here, yet the default is an empty list, so null appears only when assigned
    /// explicitly.
    /// </summary>
    public IReadOnlyList<WuUpdate>? WuUpdates { get; init; } = [];
    public DateTimeOffset? LastWuSearchUtc { get; init; }
    public bool WuStale { get; init; }
    public bool WuLastSearchEmpty { get; init; }
    public bool ShowHiddenUpdates { get; init; }
    public bool IncludeDriverUpdates { get; init; }
    public IReadOnlyCollection<string> UncheckedReviewItems { get; init; } = [];
    public bool LicenceConsent { get; init; }

    public HistoryView? History { get; init; }
    public IReadOnlyList<string> HistoryMessages { get; init; } = [];
    public IReadOnlyList<HistoryTargetSummary> HistoryTargets { get; init; } = [];
    public string? HistoryOtherKey { get; init; }
    public IReadOnlyList<WuHistoryEntry>? WuHistory { get; init; }
    public RollbackPlan? Plan { get; init; }

    public BatchResult? Outcome { get; init; }

    public PreviewBusy Busy { get; init; }
    public Notice? TransientNotice { get; init; }
    public IReadOnlyCollection<string> ModifiedMounts { get; init; } = [];
}
