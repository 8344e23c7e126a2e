using System;

namespace MelsaRa.DeskInfo.Lib.Engine
{
    /// <summary>
    /// Construct-time options for the engine's providers.
    /// </summary>
    public sealed class EngineOptions
    {
        /// <summary>
        /// Sink for diagnostic log lines. Defaults to <see cref="NullEngineLogger.Instance"/>.
        /// </summary>
        public IEngineLogger Logger { get; set; } = NullEngineLogger.Instance;

        /// <summary>
        /// Interval in milliseconds between performance counter refreshes.
        /// </summary>
        public int PerformanceSampleIntervalMs { get; set; } = 2000;

        /// <summary>
        /// Interval in milliseconds between per-drive disk-activity measurements.
        /// </summary>
        public int DiskActivitySampleIntervalMs { get; set; } = 2000;

        /// <summary>
        /// Whether per-drive read / write activity is measured. Enabled by default.
        /// </summary>
        public bool MeasureDriveActivity { get; set; } = true;

        /// <summary>
        /// Description of the network adapter to prefer. <c>null</c> uses the default choice.
        /// </summary>
        public string? PreferredNetworkAdapterDescription { get; set; }

        /// <summary>
        /// Capacity of the performance value histories.
        /// </summary>
        public int MaxHistoryItems { get; set; } = 1024;

        /// <summary>
        /// Minimum number of history samples the performance averages are computed from.
        /// </summary>
        public int PerformanceAverageMinSampleCount { get; set; } = 32;

        /// <summary>
        /// URI of a service that returns the client's external IP address.
        /// </summary>
        public Uri? ExternalIpServiceUri { get; set; }

        /// <summary>
        /// Minimum interval in milliseconds between battery runtime estimate refreshes; 30 s by default.
        /// </summary>
        public int BatteryTimeEstimateIntervalMs { get; set; } = 30000;
    }
}
