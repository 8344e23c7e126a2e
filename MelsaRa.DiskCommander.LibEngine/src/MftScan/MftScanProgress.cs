namespace MelsaRa.DiskCommander.LibEngine.MftScan;

/// <summary>Progress of an MFT scan: bytes processed, total bytes and entries found so far.</summary>
public readonly record struct MftScanProgress(long BytesProcessed, long TotalBytes, int EntryCount);
