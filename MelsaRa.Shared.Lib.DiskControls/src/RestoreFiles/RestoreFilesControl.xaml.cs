/*
 * Holds the one shared marker object that stands in for a tree item's children until that item is
 * first expanded.
 */
namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Markup;

    /// <summary>
    /// Interaction logic for RestoreFilesControl.xaml
    /// </summary>
    public partial class RestoreFilesControl : System.Windows.Controls.UserControl {
        
        /// <summary>
        /// TreeViewItem_Expanded checks for it by reference: if it is an item's only child, that
        /// item's real children have not been built yet.
        /// </summary>
        private static readonly object LazyChildPlaceholder = new object();
    }
}
