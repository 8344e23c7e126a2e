using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.History;

/// <summary>
/// Immutable record of a single operation outcome in the journal.
/// One entry per (operation, item) step of a batch.
///
/// <see cref="BatchId"/> correlates every step of one operation batch.
/// </summary>
public sealed record OperationHistoryEntry
{
    /// <summary>Identifier of the entry.</summary>
    public Guid EntryId { get; init; }

    /// <summary>Identifier shared by every entry of one operation batch.</summary>
    public string BatchId { get; init; } = string.Empty;

    /// <summary>When the outcome was recorded, in UTC.</summary>
    public DateTimeOffset TimestampUtc { get; init; }

    /// <summary>The batch operation this outcome belongs to.</summary>
    public OperationType Operation { get; init; }

    /// <summary>The per-item outcome recorded.</summary>
    public ItemOutcome Outcome { get; init; }

    /// <summary>Stable canonical key of the target acted on. Empty when the entry records no concrete target.</summary>
    public string TargetKey { get; init; } = string.Empty;

    /// <summary>Kind of target the outcome applies to.</summary>
    public UpdateTargetKind TargetKind { get; init; }

    /// <summary>Display path of the targeted offline image/mount.</summary>
    public string TargetDisplayPath { get; init; } = string.Empty;

    /// <summary>Identity of the user who ran the operation.</summary>
    public string Operator { get; init; } = string.Empty;

    /// <summary>The invoking host.</summary>
    public string Host { get; init; } = string.Empty;

    /// <summary>The product version that recorded the entry.</summary>
    public string ProductVersion { get; init; } = string.Empty;

    /// <summary>Stable identifier of the candidate/item the outcome applies to; empty for whole-target records.</summary>
    public string Item { get; init; } = string.Empty;

    /// <summary>Display title of <see cref="Item"/>.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>KB article identifier, or <see langword="null"/> when unknown.</summary>
    public string? KbArticleId { get; init; }

    /// <summary>Display-safe installation-source path, when one was named.</summary>
    public string? SourcePath { get; init; }

    /// <summary>The candidate's declared content identity (SHA256) at the time of the batch.</summary>
    public string? SourceSha256 { get; init; }

    /// <summary>Package identities added by a package-set operation.</summary>
    public IReadOnlyList<string> AddedPackages { get; init; } = [];

    /// <summary>Package identities removed by a package-set operation.</summary>
    public IReadOnlyList<string> RemovedPackages { get; init; } = [];

    /// <summary>Operation-specific structured error code, or <see langword="null"/> when none.</summary>
    public int? ErrorCode { get; init; }

    /// <summary>Message key this entry was resolved from.</summary>
    public string? MessageKey { get; init; }

    /// <summary>Arguments substituted into <see cref="MessageKey"/>'s localized placeholders.</summary>
    public IReadOnlyList<string> MessageArgs { get; init; } = [];

    /// <summary>Display-safe auxiliary message.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>Whether the outcome reports a required restart.</summary>
    public bool RebootRequired { get; init; }

    /// <summary>The original batch ID this entry is a rollback of, when it records a rollback.</summary>
    public string? RollbackOfBatchId { get; init; }

    /// <summary>
    /// <see langword="true"/> when this entry was imported rather than
    /// recorded locally.
    /// </summary>
    public bool Imported { get; init; }
}
