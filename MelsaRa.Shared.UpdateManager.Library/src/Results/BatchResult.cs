using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.Results;

/// <summary>
/// The outcome of installing, uninstalling or optimizing a list of updates or components.
/// </summary>
/// <remarks>
/// <para>
/// A cancelled batch reports <see cref="OperationOutcome.Cancelled" />. A batch that stopped early on a busy error reports <see cref="OperationOutcome.Busy" />. <see cref="RebootRequired" /> covers the whole batch.
/// </para>
/// <para>
/// <see cref="Success" /> is true for <see cref="OperationOutcome.Succeeded" />, <see cref="OperationOutcome.SucceededRebootRequired" /> and <see cref="OperationOutcome.NothingToDo" />.
/// </para>
/// </remarks>
public sealed class BatchResult
{
    /// <summary>Initializes a batch's result.</summary>
    /// <param name="batchId">The batch id.</param>
    /// <param name="operation">The operation that was requested.</param>
    /// <param name="target">The image it ran against.</param>
    /// <param name="outcome">The batch's outcome.</param>
    /// <param name="items">The per item results.</param>
    /// <param name="stoppedEarly">Whether the batch stopped before reaching every kb.</param>
    /// <param name="rebootRequired">Whether a reboot is needed. One flag for the whole batch.</param>
    /// <param name="imageModified">Whether the image was changed and must be committed.</param>
    /// <param name="historyRecorded">Whether the history entry could be written.</param>
    /// <param name="errorMessage">The batch's error message.</param>
    /// <param name="exception">The exception behind a failure.</param>
    /// <param name="errorCode">The win32 or DISM error code.</param>
    /// <param name="duration">Across the whole batch.</param>
    private BatchResult(
        string batchId,
        OperationType operation,
        UpdateTarget target,
        OperationOutcome outcome,
        IReadOnlyList<OperationItemResult> items,
        bool stoppedEarly,
        bool rebootRequired,
        bool imageModified,
        bool historyRecorded,
        string? errorMessage,
        Exception? exception,
        int? errorCode,
        TimeSpan duration)
    {
        BatchId = batchId;
        Operation = operation;
        Target = target;
        Outcome = outcome;
        Items = items;
        // The counts are fixed at construction from the items. Skipped is whatever is neither a
        // success nor a failure: with 5 items, 3 succeeded and 1 failed, SkippedCount is 1.
        SucceededCount = items.Count(item => item.IsSuccess);
        FailedCount = items.Count(item => item.IsFailure);
        SkippedCount = items.Count - SucceededCount - FailedCount;
        StoppedEarly = stoppedEarly;
        RebootRequired = rebootRequired;
        ImageModified = imageModified;
        HistoryRecorded = historyRecorded;
        ErrorMessage = errorMessage;
        Exception = exception;
        ErrorCode = errorCode;
        Duration = duration;
        // Success comes from the derived outcome, not from the counts, so a partly successful
        // batch is never a success.
        Success = EngineResult.IsSuccessOutcome(outcome);
    }

    /// <summary>Gets the per operation log id that tied every kb's history entry together.</summary>
    public string BatchId { get; }

    /// <summary>Gets the operation that was requested.</summary>
    public OperationType Operation { get; }

    /// <summary>Gets the image the batch ran against.</summary>
    public UpdateTarget Target { get; }

    /// <summary>Gets the batch's outcome.</summary>
    public OperationOutcome Outcome { get; }

    /// <summary>Gets the per kb results.</summary>
    public IReadOnlyList<OperationItemResult> Items { get; }

    /// <summary>Gets how many kbs succeeded.</summary>
    public int SucceededCount { get; }

    /// <summary>Gets how many kbs failed.</summary>
    public int FailedCount { get; }

    /// <summary>Gets how many kbs neither succeeded nor failed.</summary>
    public int SkippedCount { get; }

    /// <summary>Gets a value indicating whether the batch stopped before reaching every kb.</summary>
    public bool StoppedEarly { get; }

    /// <summary>Gets a value indicating whether a reboot is required, for the whole batch.</summary>
    public bool RebootRequired { get; }

    /// <summary>Gets a value indicating whether the image was changed and must be committed.</summary>
    public bool ImageModified { get; }

    /// <summary>Gets a value indicating whether the history entry was written.</summary>
    public bool HistoryRecorded { get; }

    /// <summary>Gets the batch's error message, if any.</summary>
    public string? ErrorMessage { get; }

    /// <summary>Gets the exception behind a failure, if any.</summary>
    public Exception? Exception { get; }

    /// <summary>Gets the win32 or DISM error code behind a failure, if any.</summary>
    public int? ErrorCode { get; }

    /// <summary>Gets the time the whole batch took.</summary>
    public TimeSpan Duration { get; }

    /// <summary>Gets a value indicating whether the batch is a success.</summary>
    /// <remarks>True for <see cref="OperationOutcome.Succeeded" />, <see cref="OperationOutcome.SucceededRebootRequired" /> and <see cref="OperationOutcome.NothingToDo" />.</remarks>
    public bool Success { get; }

    /// <summary>A batch that ran to a per kb result.</summary>
    /// <param name="batchId">The batch id.</param>
    /// <param name="operation">The operation that was requested.</param>
    /// <param name="target">The image it ran against.</param>
    /// <param name="items">The per item results.</param>
    /// <param name="rebootRequired">The reboot flag for the whole batch.</param>
    /// <param name="imageModified">Whether the image was changed and must be committed.</param>
    /// <param name="historyRecorded">Whether the history entry was written.</param>
    /// <param name="stoppedEarly">Whether the batch stopped before reaching every kb.</param>
    /// <param name="cancelled">Whether the operation was cancelled.</param>
    /// <param name="duration">Across the whole batch.</param>
    /// <param name="errorMessage">The batch's error message, if any.</param>
    /// <param name="errorCode">The win32 or DISM error code behind a failure, if any.</param>
    /// <returns>The batch's result.</returns>
    public static BatchResult Completed(
        string batchId,
        OperationType operation,
        UpdateTarget target,
        IReadOnlyList<OperationItemResult> items,
        bool rebootRequired,
        bool imageModified,
        bool historyRecorded,
        bool stoppedEarly,
        bool cancelled,
        TimeSpan duration,
        string? errorMessage = null,
        int? errorCode = null)
    {
        ArgumentNullException.ThrowIfNull(batchId);
        ArgumentNullException.ThrowIfNull(items);
        // The outcome is derived, never passed in, so it always matches the items and flags given
        // here.
        OperationOutcome outcome = DeriveOutcome(items, rebootRequired, stoppedEarly, cancelled, errorCode);
        return new BatchResult(batchId, operation, target, outcome, items, stoppedEarly, rebootRequired, imageModified, historyRecorded, errorMessage, null, errorCode, duration);
    }

    /// <summary>A batch that never reached a per kb attempt.</summary>
    /// <param name="operation">The operation that was requested.</param>
    /// <param name="target">The image it was issued against.</param>
    /// <param name="outcome">Why it did not start.</param>
    /// <param name="errorMessage">The message describing why it did not start.</param>
    /// <param name="duration">Across the refused attempt.</param>
    /// <param name="exception">The exception behind the refusal, if any.</param>
    /// <param name="errorCode">The win32 or DISM error code behind the refusal, if any.</param>
    /// <returns>The batch's result.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="outcome" /> is <see cref="OperationOutcome.Succeeded" />, <see cref="OperationOutcome.SucceededRebootRequired" /> or <see cref="OperationOutcome.PartiallySucceeded" />.</exception>
    public static BatchResult NotStarted(OperationType operation, UpdateTarget target, OperationOutcome outcome, string? errorMessage, TimeSpan duration, Exception? exception = null, int? errorCode = null)
    {
        // Only the outcomes that claim success with work done are refused. NothingToDo, Failed,
        // Cancelled, Busy and the other refusals are accepted, and with NothingToDo the result
        // still reports Success.
        if (outcome is OperationOutcome.Succeeded or OperationOutcome.SucceededRebootRequired or OperationOutcome.PartiallySucceeded)
        {
            throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "A batch that did not start cannot have succeeded.");
        }

        // A batch that never started has an empty id, no items and all counts zero, and reports no
        // reboot, no change to the image and no history entry.
        return new BatchResult(string.Empty, operation, target, outcome, [], false, false, false, false, errorMessage, exception, errorCode, duration);
    }

    /// <summary>Derives the batch's outcome from its per kb results and why it stopped.</summary>
    /// <param name="items">The per kb results.</param>
    /// <param name="rebootRequired">Whether the batch needs a reboot.</param>
    /// <param name="stoppedEarly">Whether the batch stopped before reaching every kb.</param>
    /// <param name="cancelled">Whether the operation was cancelled.</param>
    /// <param name="errorCode">The DISM error that stopped the batch, if any.</param>
    /// <returns>The outcome.</returns>
    private static OperationOutcome DeriveOutcome(IReadOnlyList<OperationItemResult> items, bool rebootRequired, bool stoppedEarly, bool cancelled, int? errorCode)
    {
        // Cancellation wins over every other signal, even when some items already succeeded or
        // failed.
        if (cancelled)
        {
            return OperationOutcome.Cancelled;
        }

        // Busy needs both an early stop and one of the two busy codes, taken either from the
        // batch's own code or from any item's. A busy code on an item in a batch that ran to the
        // end falls through to the count rules.
        if (stoppedEarly && (IsBusyCode(errorCode) || items.Any(item => IsBusyCode(item.ErrorCode))))
        {
            return OperationOutcome.Busy;
        }

        int succeeded = items.Count(item => item.IsSuccess);
        int failed = items.Count(item => item.IsFailure);
        // An empty list and a list of only skipped items both mean nothing was done.
        // AlreadyInstalled counts as a success, so a batch of only already installed kbs reports
        // Succeeded, not NothingToDo.
        if (items.Count is 0 || (succeeded is 0 && failed is 0))
        {
            return OperationOutcome.NothingToDo;
        }

        if (failed is 0)
        {
            // The reboot flag only affects a batch with no failures. A partial or failed batch
            // keeps its outcome whatever the flag says.
            return rebootRequired ? OperationOutcome.SucceededRebootRequired : OperationOutcome.Succeeded;
        }

        // With 2 successes and 1 failure this gives PartiallySucceeded. With 0 successes and 1
        // failure it gives Failed.
        return succeeded > 0 ? OperationOutcome.PartiallySucceeded : OperationOutcome.Failed;
    }

    /// <summary>Checks whether an error code is one of the two that mean the servicing stack was busy.</summary>
    /// <param name="errorCode">The code, if any.</param>
    /// <returns>True when the engine was busy.</returns>
    private static bool IsBusyCode(int? errorCode) => errorCode == unchecked((int)0x800F0902) || errorCode == unchecked((int)0x80240016);
}
