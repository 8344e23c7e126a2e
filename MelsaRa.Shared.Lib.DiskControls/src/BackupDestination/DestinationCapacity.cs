namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// The usable space a destination reports on its volume or bucket, in bytes.
/// </summary>
public sealed record DestinationCapacity(long TotalSpace, long FreeSpace);
