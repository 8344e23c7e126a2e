using System.Windows.Controls;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    /// <summary>
    /// The first row of the folder tree: it carries the pane rows (Home, results) as its header, so they
    /// scroll with the tree. It is no folder: it neither expands nor takes part in the drag and drop.
    /// </summary>
    public sealed class PaneRowsItem : TreeViewItem
    {
        public PaneRowsItem()
        {
            Focusable = false;
            IsTabStop = false;
        }
    }
}
