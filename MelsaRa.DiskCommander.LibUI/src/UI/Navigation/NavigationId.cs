/*
 * Identifiers for the application's navigation pages, with None meaning no page.
 */
namespace MelsaRa.DiskCommander.LibUI.UI.Navigation;

public enum NavigationId
{
    None = 0,

    Start = 1,

    Volumes = 2,

    Explorer = 3,

    Search = 4,

    Analyze = 5,

    Usage = 6,

    LargestFiles = 7,

    LargestFolders = 8,

    FileTypes = 9,

    Categories = 10,

    TreeMap = 11,

    Sunburst = 12,

    UsedSpace = 13,

    CleanUp = 14,

    Snapshots = 15,

    FileChangeLog = 16,

    System = 17,

    DiskInformation = 18,

    OpenFiles = 19,

    MarkedFiles = 20,

    ResultSearch = 21,

    Settings = 22,

    Age = 23,

    Tools = 24,

    Result = 25,

    Analysis = 26,

    Compare = 27,

    Duplicates = 28,

    // The same pages under the names the navigation rail uses.

    StartHome = Start,

    /// <summary>
    /// Each alias has the same underlying value as its page, so it matches that page in comparisons
    /// and switches, and ToString on such a value may give either name.
    /// </summary>
    AnalyzeDisk = Analyze,

    Marked = MarkedFiles,

    Change = FileChangeLog,
}
