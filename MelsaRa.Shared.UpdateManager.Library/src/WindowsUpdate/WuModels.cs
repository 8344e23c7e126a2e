using MelsaRa.Shared.UpdateManager.Library.Results;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

// -----------------------------------------------------------------------------
// Outcomes
// -----------------------------------------------------------------------------
// These are what the engine returns.

/// <summary>
/// The outcome of a download request.
/// </summary>
public sealed record WuDownloadResult
{
    /// <summary>Where each selected update ended up.</summary>
    public IReadOnlyList<OperationItemResult> Items { get; init; } = [];

    /// <summary>
    /// True when every selected update is downloaded and ready.
    /// </summary>
    public bool AllDownloaded { get; init; }
}

// -----------------------------------------------------------------------------
// Update history
// -----------------------------------------------------------------------------

/// <summary>
/// One update operation the engine recorded.
/// </summary>
public sealed record WuHistoryEntry
{
    /// <summary>When the operation was requested, in UTC so a reader always knows which clock it is on.</summary>
    public DateTimeOffset DateUtc { get; init; }

    /// <summary>What was done.</summary>
    public WuHistoryOperation Operation { get; init; }

    /// <summary>How the update came out, the agent's own classification.</summary>
    public WuResultCode Result { get; init; }

    /// <summary>The failure code, or 0 for a success.</summary>
    public int HResult { get; init; }

    /// <summary>
    /// The agent's result value when it is none of the meanings it
    /// names.
    /// </summary>
    public int UnmappedResultCode { get; init; }

    /// <summary>The update's title as offered.</summary>
    public string Title { get; init; }

    /// <summary>The update's description as offered.</summary>
    public string Description { get; init; }

    /// <summary>
    /// The KB number exactly as the agent reports it.
    /// </summary>
    public string KbArticleId { get; init; }

    /// <summary>The agent update id this operation ran against.</summary>
    public string UpdateId { get; init; }

    /// <summary>The revision of that update, so two ids that differ only here never merge.</summary>
    public int RevisionNumber { get; init; }

    /// <summary>
    /// The client application that ran the operation.
    /// </summary>
    public string ClientApplicationId { get; init; }

    /// <summary>The server the update came from.</summary>
    public WuServer Server { get; init; }

    /// <summary>The update service id.</summary>
    public string ServiceId { get; init; }

    /// <summary>The update's link to its own article, when it has one.</summary>
    public string SupportUrl { get; init; }

    /// <summary>
    /// The error text recorded with the operation.
    /// </summary>
    public string ErrorText { get; init; }
}
