using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.History;

/// <summary>A roll-up of one executed batch (groups by <see cref="OperationHistoryEntry.BatchId"/>).</summary>
public sealed record BatchSummary
{
    public required string BatchId { get; init; }
    public OperationType Operation { get; init; }
    public DateTimeOffset StartedUtc { get; init; }
    /// <summary>
    /// ItemCount counts the batch's entries and SucceededCount the successful ones, so
    /// SucceededCount is at most ItemCount.
    /// </summary>
    public int ItemCount { get; init; }
    public int SucceededCount { get; init; }
    /// <summary>
    /// Kept beside RolledBackUtc so a rolled-back batch can be flagged even when no time is
    /// recorded.
    /// </summary>
    public bool IsRolledBack { get; init; }
    public DateTimeOffset? RolledBackUtc { get; init; }
    public bool CanRollBack { get; init; }
    public string Host { get; init; } = string.Empty;
    public string Operator { get; init; } = string.Empty;
    /// <summary>
    /// Set only when this batch is itself a rollback, naming the batch it undid; null for ordinary
    /// batches.
    /// </summary>
    public string? RollbackOfBatchId { get; init; }
}

/// <summary>
/// Result of reading the history store: the parsed entries plus a status describing whether the file was
/// usable.
/// </summary>
public sealed record HistoryView
{
    /// <summary>
    /// Defaults to an empty array so readers of an unusable or missing file can enumerate without
    /// null checks.
    /// </summary>
    public IReadOnlyList<OperationHistoryEntry> Entries { get; init; } = Array.Empty<OperationHistoryEntry>();

    /// <summary>One summary per batch.</summary>
    public IReadOnlyList<BatchSummary> Batches { get; init; } = Array.Empty<BatchSummary>();

    public HistoryReadStatus Status { get; init; }

    /// <summary>Path of the <c>.corrupt-*</c> copy when <see cref="Status"/> is <see cref="HistoryReadStatus.Corrupt"/>.</summary>
    public string? CorruptCopyPath { get; init; }
}

public sealed record HistoryTargetSummary
{
    public required string Key { get; init; }
    public UpdateTargetKind Kind { get; init; }
    public string DisplayPath { get; init; } = string.Empty;
    public int EntryCount { get; init; }
    public DateTimeOffset? LastEntryUtc { get; init; }
    /// <summary>
    /// Reports the read status of this target's own history store.
    /// </summary>
    public HistoryReadStatus Status { get; init; }
}
