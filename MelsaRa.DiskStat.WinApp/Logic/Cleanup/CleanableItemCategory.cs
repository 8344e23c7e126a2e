/*
 * Names the kinds of removable data a cleanup can target, each with a readable label in a
 * Description attribute.
 */
using System.ComponentModel;

namespace MelsaRa.DiskStat.WinApp.Logic.Cleanup
{
    /// <summary>
    /// The label is kept apart from the member name, so renaming a member leaves its text
    /// unchanged. Reordering members changes their integer values, which matters wherever those
    /// values are stored or compared.
    /// </summary>
    public enum CleanableItemCategory
    {
        [Description("Temporary Files")]
        TemporaryFiles,
        [Description("Browser Cache")]
        BrowserCache,
        [Description("Windows Update Files")]
        WindowsUpdateFiles,
        [Description("Recycle Bin")]
        RecycleBin,
        [Description("Log Files")]
        LogFiles,
        [Description("Memory Dumps")]
        MemoryDumps,
        [Description("Thumbnail Cache")]
        ThumbnailCache,
        [Description("Error Reports")]
        ErrorReports,
        [Description("Downloaded Program Files")]
        DownloadedProgramFiles,
        [Description("Delivery Optimization Files")]
        DeliveryOptimization,
        [Description("Previous Versions")]
        PreviousVersions,
        [Description("Prefetch Files")]
        PrefetchFiles,
        [Description("Old Downloads")]
        OldDownloads,
        [Description("Package Cache")]
        PackageCache
    }
}
