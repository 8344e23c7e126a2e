namespace MelsaRa.Shared.UpdateManager.Library.Results;

/// <summary>The outcome of a discrete operation that produces a value.</summary>
/// <typeparam name="T">The value the operation produced.</typeparam>
public sealed class EngineResult<T> : EngineResult
{
    /// <summary>Initializes a result that carries a value.</summary>
    /// <param name="outcome">The outcome.</param>
    /// <param name="value">The value the operation produced.</param>
    /// <param name="errorMessage">The message describing the result.</param>
    /// <param name="exception">The exception behind a failure, if any.</param>
    /// <param name="errorCode">The win32 or DISM error code, if DISM reported one.</param>
    /// <param name="duration">The wall clock time of the whole operation.</param>
    private EngineResult(OperationOutcome outcome, T value, string? errorMessage, Exception? exception, int? errorCode, TimeSpan duration)
        : base(outcome, errorMessage, exception, errorCode, duration) => Value = value;

    /// <summary>Gets the value the operation produced.</summary>
    /// <remarks>The default value on anything but a success.</remarks>
    public T Value { get; }

    /// <summary>A successful result carrying its value.</summary>
    /// <param name="value">The value the operation produced.</param>
    /// <param name="duration">The wall clock time of the whole operation.</param>
    /// <param name="warning">A non-empty message worth reporting alongside the success, if any.</param>
    /// <returns>The result.</returns>
    public static EngineResult<T> Succeeded(T value, TimeSpan duration, string? warning = null) => new(OperationOutcome.Succeeded, value, warning, null, null, duration);

    /// <summary>A result for an operation that failed, carrying why.</summary>
    /// <param name="duration">The wall clock time of the whole operation.</param>
    /// <param name="errorMessage">The message describing the failure.</param>
    /// <param name="exception">The exception behind the failure.</param>
    /// <param name="errorCode">The win32 or DISM error code, if DISM reported one.</param>
    /// <returns>The result.</returns>
    public static new EngineResult<T> Failed(TimeSpan duration, string? errorMessage = null, Exception? exception = null, int? errorCode = null) => new(OperationOutcome.Failed, default!, errorMessage, exception, errorCode, duration);

    /// <summary>A result for an operation that was cancelled.</summary>
    /// <param name="duration">The wall clock time of the whole operation.</param>
    /// <returns>The result.</returns>
    public static new EngineResult<T> Cancelled(TimeSpan duration) => new(OperationOutcome.Cancelled, default!, null, null, null, duration);

    /// <summary>
    /// A result the administrator can act on, carrying why the engine did not start an operation.
    /// </summary>
    /// <param name="outcome">What stopped the operation: <see cref="OperationOutcome.Busy" />, <see cref="OperationOutcome.NotElevated" />, <see cref="OperationOutcome.NotSupported" /> or <see cref="OperationOutcome.TargetUnavailable" />.</param>
    /// <param name="duration">The wall clock time it took to decide.</param>
    /// <param name="errorMessage">The message describing the refusal.</param>
    /// <returns>The result.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="outcome" /> is not one of the refusal outcomes.</exception>
    public static new EngineResult<T> Rejected(OperationOutcome outcome, TimeSpan duration, string errorMessage) => new(ValidateRejection(outcome), default!, errorMessage, null, null, duration);

    /// <summary>
    /// A result the administrator can act on, keeping the exception that refused the operation.
    /// </summary>
    /// <param name="outcome">What stopped the operation. See <see cref="Rejected(OperationOutcome,TimeSpan,string)" />.</param>
    /// <param name="duration">The wall clock time it took to decide.</param>
    /// <param name="errorMessage">The message describing the refusal.</param>
    /// <param name="exception">The exception that refused the operation, if any.</param>
    /// <param name="errorCode">The win32 or DISM error code, if DISM reported one.</param>
    /// <returns>The result.</returns>
    internal static new EngineResult<T> Rejected(OperationOutcome outcome, TimeSpan duration, string errorMessage, Exception? exception, int? errorCode) => new(ValidateRejection(outcome), default!, errorMessage, exception, errorCode, duration);

    /// <summary>
    /// A typed result carrying the refusal or cancellation a lower step produced.
    /// </summary>
    /// <param name="failure">The result that did not succeed.</param>
    /// <param name="duration">The wall clock time of the whole operation, cleanup included.</param>
    /// <returns>
    /// The failure carried unchanged, so the outcome, message, exception and error code survive the hop. A <see cref="OperationOutcome.NotElevated" /> from opening the session is not rewritten as a generic failure.
    /// </returns>
    /// <exception cref="ArgumentException"><paramref name="failure" /> is a success.</exception>
    internal static EngineResult<T> FromFailure(EngineResult failure, TimeSpan duration)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // A success is refused because it would lose its value: the copy can only hold the default
        // of T.
        if (failure.Success)
        {
            throw new ArgumentException("Only a non-success result can be carried over.", nameof(failure));
        }

        // Only the duration is replaced, so it covers the whole operation up to this point.
        // Outcome, message, exception and code come through unchanged.
        return new EngineResult<T>(failure.Outcome, default!, failure.ErrorMessage, failure.Exception, failure.ErrorCode, duration);
    }
}
