namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// The battery state from Win32_Battery. Status and charge are read on every call; the run time
/// estimate, which Windows recomputes slowly, is refreshed at most once per
/// <see cref="EngineOptions.BatteryTimeEstimateIntervalMs"/>.
/// </summary>
public sealed class BatteryProvider
{
    /// <summary>Win32_Battery.EstimatedRunTime reports this when the machine runs on AC power.</summary>
    private const long RunTimeOnAc = 71582788;

    private readonly EngineOptions _options;
    private readonly object _estimateLock = new();
    private TimeSpan? _estimatedRunTime;
    private long _estimateTicks;
    private bool _hasEstimate;

    public BatteryProvider(EngineOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public Task<BatterySnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => Read(cancellationToken), cancellationToken);

    private BatterySnapshot Read(CancellationToken cancellationToken)
    {
        BatterySnapshot? snapshot = null;
        WmiQuery.ForEach(WmiQuery.CimV2,
            "SELECT BatteryStatus, EstimatedChargeRemaining, EstimatedRunTime, TimeToFullCharge FROM Win32_Battery",
            obj =>
            {
                // With several batteries the first one is reported.
                if (snapshot is not null)
                    return;
                long? status = WmiQuery.GetInt64(obj, "BatteryStatus");
                BatteryStatus batteryStatus = status is { } s && Enum.IsDefined(typeof(BatteryStatus), (int)s)
                    ? (BatteryStatus)(int)s : BatteryStatus.Unknown;
                long? charge = WmiQuery.GetInt64(obj, "EstimatedChargeRemaining");
                snapshot = new BatterySnapshot
                {
                    IsPresent = true,
                    Status = batteryStatus,
                    ChargePercent = charge is >= 0 and <= 100 ? charge : null,
                    IsCharging = status is null ? null : batteryStatus is BatteryStatus.Charging or BatteryStatus.ChargingHigh
                        or BatteryStatus.ChargingLow or BatteryStatus.ChargingCritical,
                    EstimatedRunTime = Estimate(WmiQuery.GetInt64(obj, "EstimatedRunTime")),
                    TimeToFullCharge = Minutes(WmiQuery.GetInt64(obj, "TimeToFullCharge")),
                };
            }, _options.Logger, cancellationToken);
        return snapshot ?? new BatterySnapshot();
    }

    /// <summary>The new estimate when the last one is older than the interval, else the last one.</summary>
    private TimeSpan? Estimate(long? minutes)
    {
        lock (_estimateLock)
        {
            long now = Environment.TickCount64;
            if (!_hasEstimate || now - _estimateTicks >= _options.BatteryTimeEstimateIntervalMs)
            {
                _estimatedRunTime = minutes == RunTimeOnAc ? null : Minutes(minutes);
                _estimateTicks = now;
                _hasEstimate = true;
            }
            return _estimatedRunTime;
        }
    }

    private static TimeSpan? Minutes(long? minutes) => minutes is > 0 and < RunTimeOnAc ? TimeSpan.FromMinutes(minutes.Value) : null;
}
