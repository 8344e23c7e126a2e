using System.Windows.Threading;

namespace MelsaRa.DiskStat.WinApp.Logic;

/// <summary>
/// Throttles UI updates to prevent UI thread saturation during high-frequency progress callbacks.
/// </summary>
/// <remarks>
/// This class buffers rapid UI update requests and ensures updates happen at most once per interval.
/// Critical for keeping the UI responsive during large file scanning operations where thousands of
/// progress callbacks per second would otherwise overwhelm the UI dispatcher.
/// </remarks>
public class UIUpdateThrottler : IDisposable
{
    private readonly System.Threading.Timer _timer;
    private readonly Action _updateAction;
    private readonly Dispatcher _dispatcher;
    private readonly TimeSpan _updateInterval;
    private volatile bool _updatePending;
    private volatile bool _disposed;

    /// <summary>
    /// Default update interval (250ms = 4 updates per second).
    /// </summary>
    public static readonly TimeSpan DefaultUpdateInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Fast update interval for responsive UI (100ms = 10 updates per second).
    /// </summary>
    public static readonly TimeSpan FastUpdateInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Slow update interval for less frequent updates (500ms = 2 updates per second).
    /// </summary>
    public static readonly TimeSpan SlowUpdateInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Initializes a new instance of the <see cref="UIUpdateThrottler"/> class.
    /// </summary>
    /// <param name="updateAction">The action to execute for UI updates (runs on UI thread).</param>
    /// <param name="updateInterval">How often updates should occur at most.</param>
    /// <param name="dispatcher">The UI dispatcher. If null, uses current dispatcher.</param>
    public UIUpdateThrottler(Action updateAction, TimeSpan updateInterval, Dispatcher? dispatcher = null)
    {
        _updateAction = updateAction ?? throw new ArgumentNullException(nameof(updateAction));
        _dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
        // Zero or negative intervals fall back to the 250 ms default.
        _updateInterval = updateInterval > TimeSpan.Zero ? updateInterval : DefaultUpdateInterval;
        // The timer is created stopped; it is armed only by RequestUpdate.
        _timer = new System.Threading.Timer(OnTimerCallback, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// Requests a UI update. The update will occur within the configured interval.
    /// Multiple rapid calls are coalesced into a single update.
    /// </summary>
    /// <remarks>
    /// This method is thread-safe and can be called from any thread (e.g., background scanning threads).
    /// </remarks>
    public void RequestUpdate()
    {
        if (_disposed) { return; }

        // Only request a timer if one isn't already pending
        // This ensures we update AT MOST once per interval (coalescing)
        if (!_updatePending)
        {
            _updatePending = true;
            // A one-shot due time with no period, so each request fires at most once.
            _timer.Change(_updateInterval, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Requests a UI update with a specific interval override.
    /// </summary>
    /// <param name="interval">Override the default update interval for this request.</param>
    public void RequestUpdate(TimeSpan interval)
    {
        if (_disposed) { return; }

        if (!_updatePending)
        {
            _updatePending = true;
            // If an update is already pending, the override interval is ignored.
            _timer.Change(interval, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Forces an immediate UI update without waiting for the timer.
    /// </summary>
    public void ForceUpdate()
    {
        if (_disposed) { return; }

        _updatePending = false;
        _timer.Change(Timeout.Infinite, Timeout.Infinite);

        // Execute on UI thread - check if already on UI thread to avoid unnecessary marshaling
        if (_dispatcher.CheckAccess())
        {
            _updateAction();
        }
        else
        {
            // ContextIdle runs the update after input and rendering work, so it yields to user
            // interaction.
            _dispatcher.BeginInvoke(_updateAction, DispatcherPriority.ContextIdle);
        }
    }

    private void OnTimerCallback(object? state)
    {
        if (_disposed) { return; }

        // The flag is cleared before running the action, so requests made during the update arm a
        // new timer.
        _updatePending = false;

        // Execute UI update on dispatcher thread
        try
        {
            // Check if already on UI thread to avoid unnecessary marshaling
            if (_dispatcher.CheckAccess())
            {
                _updateAction();
            }
            else
            {
                _dispatcher.BeginInvoke(_updateAction, DispatcherPriority.ContextIdle);
            }
        }
        catch
        {
            // Silently ignore UI update failures (window may be closing)
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            // A callback already running may still post one update after disposal.
            _timer?.Dispose();
        }
    }
}
