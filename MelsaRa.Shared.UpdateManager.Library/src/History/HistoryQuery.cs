using MelsaRa.Shared.UpdateManager.Library.Results;

namespace MelsaRa.Shared.UpdateManager.Library.History;

/// <summary>
/// A filter over the persisted operation history. Every filter is optional
/// and combined with AND.
/// </summary>
public sealed record HistoryQuery
{
    /// <summary>Restricts to one operation type, or all operations when null.</summary>
    public OperationType? Operation { get; init; }

    /// <summary>
    /// Restricts to operations that ended with this outcome, or all outcomes
    /// when null.
    /// </summary>
    public ItemOutcome? Outcome { get; init; }

    /// <summary>Restricts to operations that started at or after this instant (inclusive), or all when null.</summary>
    public DateTimeOffset? FromUtc { get; init; }

    /// <summary>Restricts to operations that started before this instant (exclusive), or all when null.</summary>
    public DateTimeOffset? ToUtc { get; init; }

    /// <summary>
    /// Restricts to one batch run, or all runs when null.
    /// </summary>
    public string? BatchId { get; init; }

    /// <summary>
    /// The maximum number of entries to return for this query, or the
    /// default limit when null.
    /// </summary>
    public int? MaxEntries { get; init; }
}
