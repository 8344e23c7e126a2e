/*
 * Times a block of code. Profile returns a disposable scope that starts a stopwatch when it is
 * created and logs the elapsed milliseconds when it is disposed, so wrapping the work in a using
 * statement times it. Runs longer than 10 ms are logged at Info level; shorter runs and the start
 * message go to Debug, which keeps quick operations out of normal logs.
 */
using System;
using System.Diagnostics;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.LibEngine.Configuration
{
    /// <summary>
    /// Performance profiling utilities for measuring operation times.
    /// </summary>
    public static class PerformanceProfiler
    {
        /// <summary>
        /// Measures the execution time of an operation.
        /// </summary>
        public static IDisposable Profile(string operationName)
        {
            return new PerformanceProfilerScope(operationName);
        }

        private class PerformanceProfilerScope : IDisposable
        {
            private readonly string _operationName;
            private readonly Stopwatch _stopwatch;

            public PerformanceProfilerScope(string operationName)
            {
                _operationName = operationName;
                _stopwatch = Stopwatch.StartNew();
                Internals.Log?.Debug($"[PERF] Starting: {operationName}");
            }

            public void Dispose()
            {
                _stopwatch.Stop();
                long ms = _stopwatch.ElapsedMilliseconds;
                // A run of exactly 10 ms still counts as quick and is logged at Debug.
                if (ms > 10)
                {
                    Internals.Log?.Info($"[PERF] Completed: {_operationName} in {ms}ms");
                }
                else
                {
                    Internals.Log?.Debug($"[PERF] Completed: {_operationName} in {ms}ms");
                }
            }
        }
    }
}
