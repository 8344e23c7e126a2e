/*
 * Holds size on disk and file count for one file category; IncrementalStatsTracker keeps separate
 * entries for cloud and non-cloud files.
 */
using MelsaRa.DiskCommander.LibEngine.DataStructures;

namespace MelsaRa.DiskCommander.WinApp.Logic.Statistics;

public class FileCategoryStats
{
    public FileCategory Category { get; set; }
    public bool IsCloud { get; set; }
    public long SizeOnDisk { get; set; }
    public long Count { get; set; }
}
