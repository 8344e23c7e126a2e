using System;
using System.Diagnostics;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskStat.LibEngine.Configuration
{
    /// <summary>
    /// Enhanced performance profiling for DiskStat development
    /// </summary>
    public static class PerformanceProfiler
    {
        /// <summary>
        /// Profile a block of code and log performance metrics
        /// </summary>
        /// <param name="operationName">Name of the operation being profiled</param>
        /// <returns>IDisposable to measure execution time</returns>
        public static IDisposable Profile(string operationName)
        {
            // Use in a using block; timing stops and is logged when the scope is disposed.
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
                var elapsedMs = _stopwatch.ElapsedMilliseconds;
                
                // Runs over 10 ms are logged at Info and shorter ones at Debug, which keeps fast
                // operations out of normal logs.
                if (elapsedMs > 10)
                {
                    Internals.Log?.Info($"[PERF] Completed: {_operationName} in {elapsedMs}ms");
                }
                else
                {
                    Internals.Log?.Debug($"[PERF] Completed: {_operationName} in {elapsedMs}ms");
                }
            }
        }
    }
}
