using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.History;

/// <summary>One resolved step of a best-effort rollback.</summary>
public sealed record RollbackStep
{
    /// <summary>The rollback action of this step.</summary>
    public RollbackAction Action { get; init; }

    /// <summary>Stable identifier of the item (the history <c>Item</c> value).</summary>
    public required string Item { get; init; }

    /// <summary>Display title recorded at the original batch time.</summary>
    public string? Title { get; init; }

    /// <summary>KB article identifier recorded at the original batch time, when known.</summary>
    public string? KbArticleId { get; init; }

    /// <summary>Display-safe installation source recorded at the
    /// original batch time, when one was named.</summary>
    public string? SourcePath { get; init; }

    /// <summary>Stable reason key the step cites.</summary>
    public string? ReasonKey { get; init; }

    /// <summary>Display-safe reason detail for the step.</summary>
    public string? Reason { get; init; }

    /// <summary>
    /// The journal item string that triggered this step, carried
    /// unchanged; <see langword="null"/> when there is none.
    /// </summary>
    public string? OriginalItem { get; init; }
}

/// <summary>
/// The ordered, read-only rollback plan for one history entry's batch.
/// </summary>
public sealed record RollbackPlan
{
    /// <summary>The original operation batch this plan rolls back.</summary>
    public required string BatchId { get; init; }

    /// <summary>The target the rolled-back batch acted on.</summary>
    public required UpdateTarget Target { get; init; }

    /// <summary>The rolled-back batch's original operation.</summary>
    public OperationType OriginalOperation { get; init; }

    /// <summary>Ordered rollback steps to execute.</summary>
    public IReadOnlyList<RollbackStep> Steps { get; init; } = [];

    /// <summary>Steps that cannot be reversed and are never executed.</summary>
    public IReadOnlyList<RollbackStep> NotReversible { get; init; } = [];

    /// <summary><see langword="true"/> when the plan has at least one step to execute.</summary>
    public bool CanExecute => Steps.Count > 0;
}
