/*
 * Groups three counters: file count, byte size and allocated size.
 */
namespace MelsaRa.DiskCommander.LibEngine.MftScan;

public struct MftFolderTotals
{
    public long FileCount;
    public long Size;
    public long AllocatedSize;
}
