namespace MelsaRa.Shared.UpdateManager.Library.Results;

/// <summary>
/// The outcome of a discrete operation the engine ran as one attempt.
/// </summary>
/// <remarks>
/// An operation the engine refuses outright reports <see cref="Results.OperationOutcome.Busy" />, <see cref="Results.OperationOutcome.NotElevated" />, <see cref="Results.OperationOutcome.NotSupported" /> or <see cref="Results.OperationOutcome.TargetUnavailable" />.
/// </remarks>
public class EngineResult
{
    /// <summary>Initializes the shared part of a result.</summary>
    /// <param name="outcome">The outcome.</param>
    /// <param name="errorMessage">The message describing the result.</param>
    /// <param name="exception">The exception behind a failure, if any.</param>
    /// <param name="errorCode">The win32 or DISM error code behind a failure, if any.</param>
    /// <param name="duration">The wall clock time of the whole operation.</param>
    private protected EngineResult(OperationOutcome outcome, string? errorMessage, Exception? exception, int? errorCode, TimeSpan duration)
    {
        Outcome = outcome;
        // Success is fixed once from the outcome, so it cannot disagree with Outcome later. It
        // holds the same three outcomes that BatchResult treats as a success.
        Success = IsSuccessOutcome(outcome);
        // On a success this carries the optional warning instead, so a non-null message does not
        // by itself mean a failure.
        ErrorMessage = errorMessage;
        Exception = exception;
        ErrorCode = errorCode;
        Duration = duration;
    }

    /// <summary>Gets what the operation did.</summary>
    public OperationOutcome Outcome { get; }

    /// <summary>Gets a value indicating whether the operation did what was asked.</summary>
    /// <remarks>
    /// True for <see cref="OperationOutcome.Succeeded" />, <see cref="OperationOutcome.SucceededRebootRequired" /> and <see cref="OperationOutcome.NothingToDo" />.
    /// </remarks>
    public bool Success { get; }

    /// <summary>Gets the message describing a failure, or a warning alongside a success.</summary>
    public string? ErrorMessage { get; }

    /// <summary>Gets the exception behind a failure, if any.</summary>
    public Exception? Exception { get; }

    /// <summary>Gets the win32 or DISM error code behind a failure, if any.</summary>
    public int? ErrorCode { get; }

    /// <summary>Gets the wall clock time of the whole operation, including cleanup.</summary>
    public TimeSpan Duration { get; }

    /// <summary>A successful, attempt result with no value.</summary>
    /// <param name="duration">The wall clock time of the whole operation.</param>
    /// <param name="rebootRequired">True when the operation succeeded but a reboot is still needed.</param>
    /// <param name="note">A non-empty message worth reporting alongside the success, if any.</param>
    /// <returns>The result.</returns>
    public static EngineResult Succeeded(TimeSpan duration, bool rebootRequired = false, string? note = null) => new(rebootRequired ? OperationOutcome.SucceededRebootRequired : OperationOutcome.Succeeded, note, null, null, duration);

    /// <summary>A result for an operation that failed, carrying why.</summary>
    /// <param name="duration">The wall clock time of the whole operation.</param>
    /// <param name="errorMessage">The message describing the failure.</param>
    /// <param name="exception">The exception behind the failure.</param>
    /// <param name="errorCode">The win32 or DISM error code, if DISM reported one.</param>
    /// <returns>The result.</returns>
    public static EngineResult Failed(TimeSpan duration, string? errorMessage = null, Exception? exception = null, int? errorCode = null) => new(OperationOutcome.Failed, errorMessage, exception, errorCode, duration);

    /// <summary>A result for an operation that was cancelled.</summary>
    /// <param name="duration">The wall clock time of the whole operation.</param>
    /// <returns>The result.</returns>
    public static EngineResult Cancelled(TimeSpan duration) => new(OperationOutcome.Cancelled, null, null, null, duration);

    /// <summary>
    /// A result the administrator can act on, carrying why the engine did not start an operation.
    /// </summary>
    /// <param name="outcome">
    /// What stopped the operation: <see cref="OperationOutcome.Busy" />, <see cref="OperationOutcome.NotElevated" />, <see cref="OperationOutcome.NotSupported" /> or <see cref="OperationOutcome.TargetUnavailable" />.
    /// </param>
    /// <param name="duration">The wall clock time it took to decide.</param>
    /// <param name="errorMessage">The message describing the refusal.</param>
    /// <returns>The result.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="outcome" /> is not one of the refusal outcomes.</exception>
    public static EngineResult Rejected(OperationOutcome outcome, TimeSpan duration, string errorMessage) => new(ValidateRejection(outcome), errorMessage, null, null, duration);

    /// <summary>
    /// A result the administrator can act on, keeping the exception that refused the operation.
    /// </summary>
    /// <param name="outcome">What stopped the operation. See <see cref="Rejected(OperationOutcome,TimeSpan,string)" />.</param>
    /// <param name="duration">The wall clock time it took to decide.</param>
    /// <param name="errorMessage">The message describing the refusal.</param>
    /// <param name="exception">The exception that refused the operation, if any.</param>
    /// <param name="errorCode">The win32 or DISM error code, if DISM reported one.</param>
    /// <returns>The result.</returns>
    internal static EngineResult Rejected(OperationOutcome outcome, TimeSpan duration, string errorMessage, Exception? exception, int? errorCode) => new(ValidateRejection(outcome), errorMessage, exception, errorCode, duration);

    /// <summary>A copy of this result with its duration corrected to the whole operation.</summary>
    /// <param name="duration">The wall clock time of the whole operation, cleanup included.</param>
    /// <returns>The corrected result.</returns>
    internal EngineResult WithDuration(TimeSpan duration) => new(Outcome, ErrorMessage, Exception, ErrorCode, duration);

    /// <summary>Checks whether an outcome describes an operation that did what was asked.</summary>
    /// <param name="outcome">The outcome.</param>
    /// <returns>True for the successful outcomes.</returns>
    internal static bool IsSuccessOutcome(OperationOutcome outcome) => outcome is OperationOutcome.Succeeded or OperationOutcome.SucceededRebootRequired or OperationOutcome.NothingToDo;

    /// <summary>Checks that an outcome is one a rejection can carry.</summary>
    /// <param name="outcome">The outcome to check.</param>
    /// <returns>The outcome, unchanged.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="outcome" /> is anything other than <see cref="OperationOutcome.Busy" />, <see cref="OperationOutcome.NotElevated" />, <see cref="OperationOutcome.NotSupported" /> or <see cref="OperationOutcome.TargetUnavailable" />.</exception>
    private protected static OperationOutcome ValidateRejection(OperationOutcome outcome)
    {
        // These four are the only outcomes either Rejected overload accepts. Anything else throws
        // before a result is built.
        if (outcome is OperationOutcome.Busy or OperationOutcome.NotElevated or OperationOutcome.NotSupported or OperationOutcome.TargetUnavailable)
        {
            return outcome;
        }

        throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "A rejection must be Busy, NotElevated, NotSupported or TargetUnavailable.");
    }
}
