/*
 * Two immutable records describe a machine's hardware: ProcessorInfo holds one processor's
 * figures, and HardwareDetailsSnapshot gathers system, firmware and platform values along with a
 * list of those processors. Init-only properties mean values are set through object initializers
 * and changed only by copying with `with`.
 */
using System.Collections.Generic;

namespace MelsaRa.DeskInfo.Lib.Engine;

public sealed record ProcessorInfo
{
    /// <summary>
    /// Every property here is nullable, so a value that was never set stays null instead of zero.
    /// </summary>
    public string? Name { get; init; }

    public string? Manufacturer { get; init; }

    public long? MaxClockSpeedMHz { get; init; }

    public long? CurrentClockSpeedMHz { get; init; }

    public long? NumberOfCores { get; init; }

    public long? NumberOfLogicalProcessors { get; init; }

    public ulong? L2CacheBytes { get; init; }

    public ulong? L3CacheBytes { get; init; }

    public string? Description { get; init; }

    public string? SocketDesignation { get; init; }

    public ProcessorInfo()
    {
    }
}

public sealed record HardwareDetailsSnapshot
{
    public string? SystemType { get; init; }

    public string? SystemSku { get; init; }

    public string? SystemFamily { get; init; }

    public string? BiosManufacturer { get; init; }

    public string? SmbiosVersion { get; init; }

    public string? EmbeddedControllerVersion { get; init; }

    public string? BaseBoardVersion { get; init; }

    /// <summary>
    /// Unlike the nullable properties, this one falls back to default(FirmwareType) when no
    /// initializer sets it.
    /// </summary>
    public FirmwareType FirmwareType { get; init; }

    public PlatformRole? PlatformRole { get; init; }

    public IReadOnlyList<ProcessorInfo> Processors { get; init; }

    public HardwareDetailsSnapshot()
    {
        // Starting with an empty collection means a snapshot built without processors reports zero
        // entries rather than null.
        Processors = [];
    }
}
