/*
 * Keeps one wasted-space figure per root path, starting at most one worker per root and
 * generation, and announces each stored figure through Completed. Request starts a worker unless a
 * figure is cached or a worker for the current generation is running. Invalidate drops the figure
 * and raises the generation, so a late worker's result is discarded. Shutdown cancels the token
 * used by measurements. All three dictionaries share one lock and compare paths
 * case-insensitively.
 */
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp.Logic.SystemFiles;

// Measures a drive's wasted space on a worker and publishes the result on the dispatcher,
// so the interactive UI is not blocked.
public static class WastedSpaceProbe
{
    public static event EventHandler<WastedSpaceReadyEventArgs> Completed;

    private static readonly object _lock = new();
    /// <summary>
    /// A failed measurement is stored as 0 too, so it is not retried until Invalidate removes it.
    /// </summary>
    private static readonly Dictionary<string, long> _results = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, int> _running = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A missing entry means generation 0.
    /// </summary>
    private static readonly Dictionary<string, int> _generations = new(StringComparer.OrdinalIgnoreCase);
    private static readonly CancellationTokenSource _shutdown = new();

    /// <summary>
    /// Returns true with 0 for a failed measurement, and false for an empty path or a root with no
    /// stored figure.
    /// </summary>
    public static bool TryGetResult(string rootPath, out long sizeOnDisk)
    {
        sizeOnDisk = 0;
        if (string.IsNullOrEmpty(rootPath))
        {
            return false;
        }

        lock (_lock)
        {
            return _results.TryGetValue(rootPath, out sizeOnDisk);
        }
    }

    public static void Request(string rootPath)
    {
        if (string.IsNullOrEmpty(rootPath) || _shutdown.IsCancellationRequested)
        {
            return;
        }

        int generation;
        lock (_lock)
        {
            _generations.TryGetValue(rootPath, out generation);
            // Example: a generation 0 worker is running, Invalidate raises the generation to 1,
            // and a new Request starts a second worker because the running entry no longer
            // matches.
            if (_results.ContainsKey(rootPath) || (_running.TryGetValue(rootPath, out int runningGeneration) && runningGeneration == generation))
            {
                return;
            }

            _running[rootPath] = generation;
        }

        _ = Task.Run(() => { Measure(rootPath, generation); });
    }

    // The generation makes a worker that was already running for the old figure publish
    // nothing when it comes back.
    public static void Invalidate(string rootPath)
    {
        if (string.IsNullOrEmpty(rootPath))
        {
            return;
        }

        lock (_lock)
        {
            _results.Remove(rootPath);
            _generations.TryGetValue(rootPath, out int generation);
            _generations[rootPath] = generation + 1;
        }
    }

    public static void Shutdown()
    {
        try
        {
            // Cancel throws ObjectDisposedException if the source has been disposed; that is
            // ignored.
            _shutdown.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static void Measure(string rootPath, int generation)
    {
        long sizeOnDisk = 0;
        try
        {
            sizeOnDisk = SystemFileLocations.MeasureDrive(rootPath, _shutdown.Token);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Debug("WastedSpaceProbe: measuring {0} failed: {1}", rootPath, ex.Message);
            // Any exception is logged and then published as a failed measurement of 0.
            Publish(rootPath, generation, 0, succeeded: false);
            return;
        }

        // After shutdown the figure is neither stored nor announced; only the running entry is
        // cleared.
        if (_shutdown.IsCancellationRequested)
        {
            lock (_lock)
            {
                _running.Remove(rootPath);
            }
            return;
        }

        Publish(rootPath, generation, sizeOnDisk, succeeded: true);
    }

    private static void Publish(string rootPath, int generation, long sizeOnDisk, bool succeeded)
    {
        lock (_lock)
        {
            // The running entry is removed only if it belongs to this worker, so a newer
            // generation's worker stays registered; continuing the example, the generation 0
            // worker finds 1 here and as current, so nothing is removed or stored.
            if (_running.TryGetValue(rootPath, out int runningGeneration) && runningGeneration == generation)
            {
                _running.Remove(rootPath);
            }
            _generations.TryGetValue(rootPath, out int current);
            if (generation != current)
            {
                return;
            }

            if (succeeded)
            {
                _results[rootPath] = sizeOnDisk;
            }
            else
            {
                _results[rootPath] = 0;
            }
        }

        // Without a dispatcher, or once it is shutting down, the figure stays stored but no event
        // is raised.
        Dispatcher dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted)
        {
            return;
        }

        WastedSpaceReadyEventArgs args = new(rootPath, sizeOnDisk);
        // Raised directly when already on the dispatcher thread, otherwise queued at Background
        // priority; the sender is always null.
        if (dispatcher.CheckAccess())
        {
            Completed?.Invoke(null, args);
        }
        else
        {
            _ = dispatcher.BeginInvoke(new Action(() => { Completed?.Invoke(null, args); }), DispatcherPriority.Background);
        }
    }
}

public sealed class WastedSpaceReadyEventArgs : EventArgs
{
    public WastedSpaceReadyEventArgs(string rootPath, long sizeOnDisk)
    {
        RootPath = rootPath;
        SizeOnDisk = sizeOnDisk;
    }

    public string RootPath { get; }

    public long SizeOnDisk { get; }
}
