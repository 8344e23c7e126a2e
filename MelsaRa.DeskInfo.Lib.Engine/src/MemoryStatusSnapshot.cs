namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// A point-in-time snapshot of memory usage.
/// </summary>
public sealed record MemoryStatusSnapshot
{
    /// <summary>The total installed physical memory.</summary>
    public ulong TotalPhysicalBytes { get; init; }

    /// <summary>The physical memory currently available.</summary>
    public ulong AvailablePhysicalBytes { get; init; }

    /// <summary>The total virtual address space.</summary>
    public ulong TotalVirtualBytes { get; init; }

    /// <summary>The unreserved virtual address space.</summary>
    public ulong AvailableVirtualBytes { get; init; }

    /// <summary>The overall memory load percentage.</summary>
    public int MemoryLoadPercent { get; init; }
}
