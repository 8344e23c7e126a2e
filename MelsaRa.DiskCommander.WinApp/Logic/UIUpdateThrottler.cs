/*
 * Merges bursts of update requests into one call of the update action on a dispatcher thread. The
 * first RequestUpdate starts a one-shot timer, and later requests are ignored while an update is
 * pending. With a 250 ms interval, calls at 0, 50 and 120 ms give one update, queued at about 250
 * ms. The timer callback hands the update to the dispatcher at ContextIdle priority. The action
 * runs only if the generation captured when the timer started is still current, so ForceUpdate and
 * Dispose make any running timer or queued call do nothing.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp.Logic
{
    /// <summary>
    /// Throttles UI updates to prevent excessive refreshes during rapid data changes.
    /// Consolidates multiple updates into a single update after a specified interval.
    /// </summary>
    public class UIUpdateThrottler : IDisposable
    {
        public static readonly TimeSpan DefaultUpdateInterval = TimeSpan.FromMilliseconds(250);
        public static readonly TimeSpan FastUpdateInterval = TimeSpan.FromMilliseconds(100);
        public static readonly TimeSpan SlowUpdateInterval = TimeSpan.FromMilliseconds(500);

        private readonly Action _updateAction;
        private readonly Dispatcher _dispatcher;
        private readonly TimeSpan _updateInterval;
        private readonly object _gate = new();

        private Timer? _timer;
        /// <summary>
        /// Raised on every start, force and dispose; callbacks carry the value they were created
        /// with and drop out when it no longer matches.
        /// </summary>
        private long _generation;
        private bool _updatePending;
        private bool _disposed;

        public UIUpdateThrottler(Action updateAction, TimeSpan updateInterval, Dispatcher dispatcher = null)
        {
            _updateAction = updateAction ?? throw new ArgumentNullException(nameof(updateAction));
            // A zero or negative interval falls back to 250 ms, and the per-call overload falls
            // back in turn to this value.
            _updateInterval = updateInterval > TimeSpan.Zero ? updateInterval : DefaultUpdateInterval;
            _dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
        }

        public void RequestUpdate()
        {
            RequestUpdate(_updateInterval);
        }

        public void RequestUpdate(TimeSpan interval)
        {
            long generation;
            lock (_gate)
            {
                // Further requests join the pending update instead of postponing it, so steady
                // requests still produce one update per interval.
                if (_disposed || _updatePending)
                    return;

                _updatePending = true;
                generation = ++_generation;
                _timer = new Timer(_ => QueueUpdate(generation), null,
                    interval > TimeSpan.Zero ? interval : _updateInterval, Timeout.InfiniteTimeSpan);
            }
        }

        public void ForceUpdate()
        {
            long generation;
            lock (_gate)
            {
                if (_disposed)
                    return;

                _timer?.Dispose();
                _timer = null;
                _updatePending = true;
                generation = ++_generation;
            }

            // On the dispatcher thread the action runs at once; from another thread it is queued
            // without waiting for a timer.
            if (_dispatcher.CheckAccess())
                ExecuteUpdate(generation);
            else
                QueueUpdate(generation);
        }

        private void QueueUpdate(long generation)
        {
            lock (_gate)
            {
                if (_disposed || generation != _generation)
                    return;

                _timer?.Dispose();
                _timer = null;

                if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
                {
                    _updatePending = false;
                    return;
                }

                _dispatcher.BeginInvoke(() => ExecuteUpdate(generation), DispatcherPriority.ContextIdle);
            }
        }

        private void ExecuteUpdate(long generation)
        {
            lock (_gate)
            {
                if (_disposed || generation != _generation)
                    return;

                // The flag is cleared before the action runs and outside the lock, so a request
                // made during the action starts a new update.
                _updatePending = false;
            }

            _updateAction();
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                    return;

                _disposed = true;
                ++_generation;
                _updatePending = false;
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
