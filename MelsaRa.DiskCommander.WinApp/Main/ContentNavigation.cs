using MelsaRa.DiskCommander.LibUI.UI.Navigation;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.DiskCommander.WinApp.Main;

/// <summary>The navigation id of each page of the content area (its tab).</summary>
internal static class ContentNavigation
{
    /// <summary>
    /// Tabs are matched by their exact element name; a tab that is not listed, or is renamed, gets
    /// NavigationId.None.
    /// </summary>
    public static NavigationId NavId(this SideNavigationTabItem tab) => tab.Name switch
    {
        "Tab_Home" => NavigationId.Start,
        "Tab_FileList" => NavigationId.Explorer,
        "Tab_FilteredFileList" => NavigationId.Search,
        "Tab_DiskStatistics" => NavigationId.Usage,
        "Tab_FileListStats" => NavigationId.LargestFiles,
        "Tab_FolderListStats" => NavigationId.LargestFolders,
        "Tab_FileTypeStats" => NavigationId.FileTypes,
        "Tab_FileCategoryStats" => NavigationId.Categories,
        "Tab_FileAgeStats" => NavigationId.Age,
        "Tab_TreeMap" => NavigationId.TreeMap,
        "Tab_Sunburst" => NavigationId.Sunburst,
        "Tab_UsedSpaceStats" => NavigationId.UsedSpace,
        "Tab_OpenFiles" => NavigationId.OpenFiles,
        "Tab_MarkedFileList" => NavigationId.MarkedFiles,
        "Tab_Snapshots" => NavigationId.Snapshots,
        "Tab_FileChangeLog" => NavigationId.FileChangeLog,
        "Tab_Tools" => NavigationId.Tools,
        "Tab_ResultSearch" => NavigationId.ResultSearch,
        _ => NavigationId.None,
    };
}
