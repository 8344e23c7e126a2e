namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// The battery state; a machine without a battery has <see cref="IsPresent"/> false and no other
/// values.
/// </summary>
public sealed record BatterySnapshot
{
    public bool IsPresent { get; init; }

    public BatteryStatus Status { get; init; }

    /// <summary>The remaining charge in percent (0 to 100), or <c>null</c> when unknown.</summary>
    public double? ChargePercent { get; init; }

    public bool? IsCharging { get; init; }

    /// <summary>The estimated run time on battery, or <c>null</c> on AC power or when unknown.</summary>
    public TimeSpan? EstimatedRunTime { get; init; }

    /// <summary>The estimated time until the battery is full, or <c>null</c> when unknown.</summary>
    public TimeSpan? TimeToFullCharge { get; init; }
}
