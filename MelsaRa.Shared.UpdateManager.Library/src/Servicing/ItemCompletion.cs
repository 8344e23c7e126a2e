using MelsaRa.Shared.UpdateManager.Library.Results;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing;

/// <summary>
/// How one item of a batch ended: the result handed to the host, plus what the history records with
/// it and whether the item stops the batch.
/// </summary>
/// <param name="Result">The item's result as the host sees it.</param>
internal sealed record ItemCompletion(OperationItemResult Result)
{
    /// <summary>Technical detail for the history entry; empty when there is none.</summary>
    public string? Detail { get; init; }

    /// <summary>Whether the item stops the rest of the batch whatever ContinueOnError says.</summary>
    public bool IsFatal { get; set; }

    /// <summary>The error code that stopped the batch, when the item is fatal.</summary>
    public int? StopErrorCode { get; init; }

    /// <summary>The message that stopped the batch, when the item is fatal.</summary>
    public string? StopMessage { get; init; }

    /// <summary>The arguments of <see cref="OperationItemResult.MessageKey"/>, kept so the history can render the message again.</summary>
    public IReadOnlyList<string> MessageArgs { get; init; } = [];

    /// <summary>The package file the item installed from, recorded for a later reinstall.</summary>
    public string? SourcePath { get; init; }

    /// <summary>The SHA-256 of <see cref="SourcePath"/> when it was installed.</summary>
    public string? SourceSha256 { get; init; }
}
