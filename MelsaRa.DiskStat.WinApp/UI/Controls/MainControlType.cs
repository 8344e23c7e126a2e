/*
 * Names the kinds of content the main area can show, from the file list and tree to duplicates,
 * disk cleanup and change logs; Default is zero.
 */
namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    public enum MainControlType
    {
        Default,
        FileList,
        Tree,
        LargestFiles,
        LargestFolders,
        FileTypes,
        DiskStatistics,
        Duplicates,
        DuplicatesList,
        FilteredList,
        MarkedList,
        OpenFiles,
        CompactLargestFiles,
        CompactLargestFolders,
        DiskInformation,
        VolumeList,
        AnalysisComparison,
        DiskCleaner,
        FileChangeLog,
        FileTypeUsage
    }
}
