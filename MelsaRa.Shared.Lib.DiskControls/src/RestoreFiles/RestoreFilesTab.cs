/*
 * Tabs of the restore files view: drives, tree view and a flat list of all files.
 */
namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles;

public enum RestoreFilesTab
{
    Drives,
    TreeView,
    AllFiles
}
