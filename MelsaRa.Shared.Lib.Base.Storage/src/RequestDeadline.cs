namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// A deadline that slides: every unit of progress pushes it back a full window, so a transfer keeps going
/// on a slow link and only stops when progress actually stops. A single wall-clock timeout cannot tell
/// those apart.
/// </summary>
internal sealed class RequestDeadline : IDisposable
{
    private readonly CancellationTokenSource _source;
    private readonly CancellationToken _outer;

    public RequestDeadline(TimeSpan window, CancellationToken outer)
    {
        Window = window;
        _outer = outer;
        // Linked to the caller's token, so a caller cancellation also cancels Token; Expired tells
        // the two apart.
        _source = CancellationTokenSource.CreateLinkedTokenSource(outer);
        // Starts the clock at once; without it the deadline would not run until the first progress
        // report.
        Extend();
    }

    /// <summary>How long to wait for a unit of progress before giving up on the whole request.</summary>
    public TimeSpan Window { get; }

    public CancellationToken Token => _source.Token;

    /// <summary>
    /// <c>true</c> when the deadline fired rather than the caller cancelling — that is a timeout the
    /// caller should be told about, not a user abort.
    /// </summary>
    public bool Expired => _source.IsCancellationRequested && !_outer.IsCancellationRequested;

    /// <summary>The server is providing progress; hold off for a full window from now.</summary>
    public void Extend()
    {
        if (!HasLimit) return;
        // A call after Dispose is ignored, so a late progress report cannot throw.
        try { _source.CancelAfter(Window); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Stops the clock; the deadline stays off until the next <see cref="Extend"/>.
    /// </summary>
    public void Pause()
    {
        if (!HasLimit) return;
        try { _source.CancelAfter(Timeout.InfiniteTimeSpan); } catch (ObjectDisposedException) { }
    }

    /// <summary>A timeout exception naming what actually happened, for <paramref name="what"/>.</summary>
    public FileStoreException TimedOut(string what, Exception? cause) => new(
        $"{what} timed out: the server did not respond for {Window.TotalSeconds:0} seconds.",
        innerException: new TimeoutException($"No progress within {Window}.", cause));

    /// <summary>
    /// A zero, negative or infinite window means no deadline: Extend and Pause do nothing, and
    /// Token cancels only with the caller.
    /// </summary>
    private bool HasLimit => Window > TimeSpan.Zero && Window != Timeout.InfiniteTimeSpan;

    public void Dispose() => _source.Dispose();
}
