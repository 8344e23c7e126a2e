using System.Management;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// CPU vendor classification.
/// </summary>
public enum CpuVendor
{
    /// <summary>Unrecognized CPU vendor.</summary>
    Unknown,

    /// <summary>Intel Corporation (e.g. GenuineIntel).</summary>
    Intel,

    /// <summary>Advanced Micro Devices (e.g. AuthenticAMD).</summary>
    Amd,

    /// <summary>ARM Limited (e.g. ARM, Qualcomm Snapdragon).</summary>
    Arm,
}
