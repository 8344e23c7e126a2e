/*
 * Mutable data holder pairing a file category and cloud flag with size-on-disk and count totals.
 */
using MelsaRa.DiskCommander.LibEngine.DataStructures;

namespace MelsaRa.DiskStat.WinApp.Logic.Statistics;

public class FileCategoryStats
{
    public FileCategory Category { get; set; }
    public bool IsCloud { get; set; }
    public long SizeOnDisk { get; set; }
    public long Count { get; set; }
}
