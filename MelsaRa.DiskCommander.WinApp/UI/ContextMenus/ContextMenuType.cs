namespace MelsaRa.DiskCommander.WinApp.UI.ContextMenus;

/// <summary>
/// Context menu types with their different behaviors
/// </summary>
public enum ContextMenuType
{
    /// <summary>
    /// DataGrid is 0, the default, so an unset type gives the empty-area menu rather than a row
    /// menu.
    /// </summary>
    DataGrid,                    // Right-click on empty DataGrid area
    DataGridRow,                 // Full context menu (Scan, File operations, etc.)
    DataGridRow_FilteredFiles,   // Limited context menu (Open) for filtered files
    DataGridRow_FileTypeStats,   // Limited context menu (Copy, Delete) for FileTypeStatistics
    DataGridRow_Duplicates,      // Context menu (Show duplicates, Show original) for Duplicates tab
    DataGridRow_OpenFiles,       // Context menu (Security Explorer) for Files in Use tab
    TreeView,                    // Empty tree (road) style menu for AnalysisTreeListTabPage (only analysis action)
    TreeMap,                     // Tree map chart style menu for AnalysisTreeMapTabPage (only analysis actions)
}
