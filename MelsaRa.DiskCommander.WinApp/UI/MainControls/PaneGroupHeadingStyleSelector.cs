using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls {

  /// <summary>
  /// Style selector for the items of an explorer pane.
  /// <para>
  /// Any <see cref="FileObject"/> whose parent is the root, but which is not the
  /// computer item, is treated as a section heading and gets <see cref="HeadingStyle"/>.
  /// Every other <see cref="FileObject"/> gets <see cref="FolderStyle"/>. Any other
  /// item gets no style.
  /// </para>
  /// </summary>
  public sealed class PaneGroupHeadingStyleSelector : StyleSelector {

    /// <summary>
    /// Left unset, the property stays null and matching items get no style.
    /// </summary>
    public Style HeadingStyle { get; set; }
    public Style FolderStyle { get; set; }

    public override Style SelectStyle(object item, DependencyObject container) {
      if (IsHeading(item)) {
        return HeadingStyle;
      }
      if (item is FileObject) {
        return FolderStyle;
      }
      // Null tells WPF to apply no selected style, so non-file items keep their default look.
      return null;
    }

    public static bool IsHeading(object item) {
      if (item is FileObject fileObject) {
        FileObject parent = fileObject.Parent;
        // A null parent means the item itself is the root or detached, so it is never a heading;
        // the computer item stays a folder even directly under the root.
        return parent != null && parent.IsRoot && !fileObject.IsComputer;
      }
      return false;
    }

  } // Class

} // Namespace
