namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// Picks which main page the shell hosts; Default is the first member, so it is the zero value of
/// an unset field.
/// </summary>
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

    /// <summary>Volume snapshot vs. earlier analysis.</summary>
    AnalysisComparison,

    /// <summary>Filesystem change log vs. earlier snapshot.</summary>
    FileChangeLog,

    /// <summary>
    /// Page that lists search hits, including hits from catalogs of unplugged remembered drives.
    /// </summary>
    ResultSearch,
}
