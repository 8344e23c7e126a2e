namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Battery charge status.
/// </summary>
public enum BatteryStatus
{
    /// <summary>Status unknown.</summary>
    Unknown,

    /// <summary>The battery is discharging.</summary>
    Discharging,

    /// <summary>Running on AC power.</summary>
    OnAC,

    /// <summary>The battery is fully charged.</summary>
    FullyCharged,

    /// <summary>The battery is low.</summary>
    Low,

    /// <summary>The battery is critical.</summary>
    Critical,

    /// <summary>The battery is charging.</summary>
    Charging,

    /// <summary>Charging, charge high.</summary>
    ChargingHigh,

    /// <summary>Charging, charge low.</summary>
    ChargingLow,

    /// <summary>Charging, charge critical.</summary>
    ChargingCritical,

    /// <summary>Status undefined.</summary>
    Undefined,

    /// <summary>The battery is partially charged.</summary>
    PartiallyCharged,
}
