/*
 * Hosts the drive and folder tree and ties it to the main window's content area. The selection,
 * left-button-up and right-button-down handlers pass the chosen item to
 * DiskStatContent.SelectFolder, while right-button-up and key presses pass it on in a one-item
 * FileObjectCollection to build a context menu or handle the key. ExpandRoot opens the fixed
 * sub-roots and selects the first local drive. Dragging the selected non-root item starts an
 * internal drag; drops on a tree item move or copy internal items through FileOperations and copy
 * external paths through ShellFileOperation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.DiskStat.WinApp.Main.Content;
using MelsaRa.DiskStat.WinApp.Helpers;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
    public partial class TreeControl : UserControl
    {
        /// <summary>
        /// Window-relative position of the last left-button press outside a scroll bar; MouseMove
        /// measures the drag distance from it.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// True while a drag started here is running, so further mouse moves do not start a second
        /// DoDragDrop; StartDragOperation resets it in its finally block.
        /// </summary>
        private bool _isDragging = false;

        public FileObject? SelectedItem => TreeViewControl.SelectedItem as FileObject;

        /// <summary>
        /// Null when nothing is selected or no container is found for the selected item. Setting
        /// null collapses the item, because a bool compared with null is unequal and value == true
        /// is false.
        /// </summary>
        public bool? IsSelectedItemExpanded
        {
            get => TreeViewEx.ContainerFromItemRecursive(this.TreeViewControl.ItemContainerGenerator, SelectedItem)?.IsExpanded;
            set
            {
                var container = TreeViewEx.ContainerFromItemRecursive(this.TreeViewControl.ItemContainerGenerator, SelectedItem);
                if (container != null && container.IsExpanded != value)
                {
                    container.IsExpanded = (value == true);
                }
            }
        }

        public ItemContainerGenerator? ItemContainerGenerator => TreeViewControl.ItemContainerGenerator;

        public TreeControl()
        {
            InitializeComponent();
            InitializeDragAndDrop();
        }

        private void DiskStatTree_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.TreeViewItem_Selected(sender, e);
        }

        /// <summary>
        /// Handles the PreviewMouseRightButtonDown event on the TreeView's TreeViewItem to ensure the right-clicked folder is selected.
        /// </summary>
        private void TreeViewItem_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Find the TreeViewItem that was clicked
            var treeViewItem = this.GetParent<TreeViewItem>((DependencyObject)e.OriginalSource);

            // A click on space that belongs to no tree item, or on an item without a FileObject,
            // leaves the selection unchanged and lets the event continue.
            if (treeViewItem != null)
            {
                // Get the FileObject from the TreeViewItem's DataContext
                var fileObject = treeViewItem.DataContext as FileObject;

                if (fileObject != null)
                {
                    // Select the folder and update the UI
                    MainWindow.Instance?.DiskStatContent.SelectFolder(fileObject, MelsaRa.DiskStat.WinApp.Main.Content.SelectedFolderSourceType.TreeView);

                    // Ensure the item under the cursor gets focus
                    treeViewItem.Focus();

                    // Handle the event so it doesn't propagate further
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Sub-roots are handled in a fixed order: Computer, local drives, network drives, loaded
        /// snapshots, loaded images. Only the local-drives branch triggers a selection, of its
        /// first child, which is then reported to the content area.
        /// </summary>
        public void ExpandRoot()
        {
            ExpandSubRoot(FileObject.Computer);

            var localDrives = ExpandSubRoot(FileObject.LocalDrives);
            // ExpandSubRoot also returns a hidden container with no children, so a drive is
            // selected only when there is at least one child.
            if (localDrives != null && localDrives.Items.Count > 0)
            {
                var item = localDrives.Items.GetItemAt(0);
                // If no container is returned for the first drive, nothing is selected.
                var container = TreeViewHelper.ContainerFromItem(this.TreeViewControl, item);
                if (container != null)
                {
                    container.IsSelected = true;
                    SelectFolderFromTreeView();
                }
            }

            ExpandSubRoot(FileObject.NetworkDrives);

            ExpandSubRoot(FileObject.LoadedSnapshots);

            ExpandSubRoot(FileObject.LoadedImages);
        }

        /// <summary>
        /// Returns the sub-root's container whether it was shown or hidden, or null when subRoot is
        /// null or no container is found. A sub-root is shown and expanded only when HasChildren is
        /// true and Children holds at least one item; a null Children hides it.
        /// </summary>
        public TreeViewItem? ExpandSubRoot(FileObject? subRoot)
        {
            TreeViewItem? container = null;

            if (subRoot != null)
            {
                container = TreeViewHelper.ContainerFromItem(this.TreeViewControl, subRoot);

                if (container != null)
                {
                    if (subRoot.HasChildren && subRoot.Children?.Count > 0)
                    {
                        container.Visibility = Visibility.Visible;
                        container.IsExpanded = true;
                    }
                    else
                    {
                        container.Visibility = Visibility.Collapsed;
                    }
                }
            }

            return container;
        }

        private void DiskStatTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            SelectFolderFromTreeView();
        }

        private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            SelectFolderFromTreeView();
        }

        /// <summary>
        /// Shared by the selection-changed, selected and left-button-up handlers, so one click can
        /// report the same item more than once. A selection that is not a FileObject is passed on
        /// as null.
        /// </summary>
        private void SelectFolderFromTreeView()
        {
            var selectedItem = TreeViewControl.SelectedItem as FileObject;
            MainWindow.Instance?.DiskStatContent.SelectFolder(selectedItem, MelsaRa.DiskStat.WinApp.Main.Content.SelectedFolderSourceType.TreeView);
        }

        private void TreeViewItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The menu is built anew for the clicked item on every right-button release and
            // assigned to that item.
            var treeViewItem = sender as TreeViewItem;
            if (treeViewItem == null) return;

            var fileObject = treeViewItem.DataContext as FileObject;
            if (fileObject != null)
            {
                treeViewItem.ContextMenu = MainWindow.Instance?.DiskStatContent.GetContextMenu(ContextMenuType.TreeView,
                    new Logic.FileObjectCollection { fileObject });
            }
        }

        /// <summary>
        /// With no FileObject selected the key press is not forwarded and e is left unchanged.
        /// </summary>
        public void DiskStatTree_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var selectedItem = TreeViewControl.SelectedItem as FileObject;
            if (selectedItem != null)
            {
                MainWindow.Instance?.DiskStatContent.HandlePreviewKeyDown(new Logic.FileObjectCollection { selectedItem }, e);
            }
        }

        /// <summary>
        /// Walks up the visual tree from d until it reaches a T or runs out of parents; returns d
        /// itself when it already is a T, and null when no T is found.
        /// </summary>
        private T? GetParent<T>(DependencyObject d) where T : class
        {
            while (d != null && !(d is T))
            {
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            }

            return d as T;
        }

        /// <summary>
        /// PreviewMouseLeftButtonDown is used so the start point is recorded even when a tree item
        /// handles the ordinary press.
        /// </summary>
        private void InitializeDragAndDrop()
        {
            this.TreeViewControl.AllowDrop = true;
            this.TreeViewControl.PreviewMouseLeftButtonDown += TreeView_MouseLeftButtonDown;
            this.TreeViewControl.MouseMove += TreeView_MouseMove;
            this.TreeViewControl.DragOver += TreeView_DragOver;
            this.TreeViewControl.Drop += TreeView_Drop;
        }

        /// <summary>
        /// Lets presses and moves on the tree's scroll bars be ignored, so dragging a scroll thumb
        /// never starts a file drag.
        /// </summary>
        private bool IsElementInScrollBar(DependencyObject element)
        {
            DependencyObject current = element;
            while (current != null)
            {
                if (current is System.Windows.Controls.Primitives.ScrollBar)
                    return true;

                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        private void TreeView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            if (source != null && IsElementInScrollBar(source))
                return;

            // Taken relative to the window root, the same reference MouseMove uses, so the
            // difference is a plain distance.
            _dragStartPoint = e.GetPosition(null);
            _isDragging = false;
        }

        private void TreeView_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && !_isDragging)
            {
                var source = e.OriginalSource as DependencyObject;
                if (source != null && IsElementInScrollBar(source))
                    return;

                Point currentPoint = e.GetPosition(null);
                Vector diff = _dragStartPoint - currentPoint;

                // A drag starts once either axis exceeds the system minimum; with a horizontal
                // minimum of 4 pixels, a move from x 100 to x 95 gives diff.X 5 and starts it,
                // while a move to x 97 does not.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // The dragged item is the current selection, not the item under the pointer;
                    // roots and sub-roots are never dragged.
                    var selectedItem = TreeViewControl.SelectedItem as FileObject;
                    if (selectedItem != null && !selectedItem.IsRootOrSubRoot)
                    {
                        _isDragging = true;
                        StartDragOperation(selectedItem);
                    }
                }
            }
        }

        private void StartDragOperation(FileObject selectedItem)
        {
            try
            {
                var dragData = DragDropHelper.CreateInternalDragData(new Logic.FileObjectCollection { selectedItem });

                Logging.Internals.Log?.Info($"Starting drag operation from TreeView with: {selectedItem.FullPath}");

                // DoDragDrop blocks until the drop completes or is cancelled; the result is only
                // logged, as this method does no file work itself.
                DragDropEffects result = DragDrop.DoDragDrop(
                    this.TreeViewControl,
                    dragData,
                    DragDropEffects.Copy | DragDropEffects.Move);

                Logging.Internals.Log?.Debug($"Drag operation completed with effect: {result}");
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Error starting drag operation from TreeView", ex);
            }
            finally
            {
                _isDragging = false;
            }
        }

        /// <summary>
        /// Effects is set to None, showing a no-drop cursor, when the item under the pointer is not
        /// a valid target or external data is not acceptable; internal drags skip the data check.
        /// Every path marks the event handled.
        /// </summary>
        private void TreeView_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                var target = GetTreeViewItemUnderMouse(e)?.DataContext as FileObject;
                bool isInternalDrag = DragDropHelper.IsInternalDrag(e.Data);

                // First, check if target is valid
                if (!DragDropHelper.IsValidDropTarget(target))
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                    return;
                }

                // Then check if the data is valid for external drops
                if (!isInternalDrag && !DragDropHelper.IsValidDragData(e.Data))
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                    return;
                }

                // The effect is chosen from the allowed effects, the modifier keys and the drag
                // origin.
                e.Effects = DragDropHelper.GetDragEffect(e.AllowedEffects, e.KeyStates, isInternalDrag);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Error during drag over in TreeView", ex);
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        private void TreeView_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // The target is found again by hit testing at the drop position, since nothing
                // from DragOver is kept.
                var target = GetTreeViewItemUnderMouse(e)?.DataContext as FileObject;

                if (!DragDropHelper.IsValidDropTarget(target))
                {
                    MessageBoxEx.Show(Properties.Resources.DragDrop_Error_NoTargetFolder,
                        "ALRITRA DiskCommander", MessageBoxButton.OK, MessageBoxImage.Warning);
                    e.Handled = true;
                    return;
                }

                // Internal data carries FileObjects from this application; anything else is read
                // as external file paths, which are always copied.
                if (DragDropHelper.IsInternalDrag(e.Data))
                {
                    var fileObjects = DragDropHelper.GetInternalDragData(e.Data);
                    if (fileObjects != null && fileObjects.Count > 0)
                    {
                        // Drop receives the allowed effects, so the effect is chosen again as in
                        // DragOver. Only a pure Move or a pure Copy acts; any other combination is
                        // ignored by PerformInternalDrop.
                        PerformInternalDrop(fileObjects, target, DragDropHelper.GetDragEffect(e.AllowedEffects, e.KeyStates, true));
                    }
                }
                else
                {
                    var filePaths = DragDropHelper.GetFilePathsFromDragData(e.Data);
                    if (filePaths != null && filePaths.Count > 0)
                    {
                        PerformExternalDrop(filePaths, target);
                    }
                }

                e.Handled = true;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Error during drop operation in TreeView", ex);
                MessageBoxEx.Show(Properties.Resources.DragDrop_Error_OperationFailed,
                    "ALRITRA DiskCommander", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Hit-tests at the pointer position relative to the tree and climbs to the enclosing
        /// TreeViewItem; over empty space it returns null, and callers then pass a null target to
        /// IsValidDropTarget.
        /// </summary>
        private TreeViewItem? GetTreeViewItemUnderMouse(DragEventArgs e)
        {
            var position = e.GetPosition(this.TreeViewControl);
            var hitTestResult = System.Windows.Media.VisualTreeHelper.HitTest(this.TreeViewControl, position);

            var element = hitTestResult?.VisualHit;
            if (element != null)
            {
                return GetParent<TreeViewItem>(element);
            }

            return null;
        }

        /// <summary>
        /// If ValidateSourceAndTarget refuses the paths, nothing is moved or copied and no message
        /// is shown here; a null FullPath is validated as an empty string. Errors are logged and
        /// rethrown, so TreeView_Drop's catch shows the failure message.
        /// </summary>
        private void PerformInternalDrop(Logic.FileObjectCollection fileObjects, FileObject targetFolder, DragDropEffects effect)
        {
            try
            {
                var sources = Logic.FileObjectCollection.GetPaths(fileObjects, false);
                if (!DragDropHelper.ValidateSourceAndTarget(sources, targetFolder.FullPath ?? ""))
                {
                    return;
                }

                Logging.Internals.Log?.Info($"Internal drop in TreeView: {fileObjects.Count} item(s) to {targetFolder.FullPath} with effect {effect}");

                if (effect == DragDropEffects.Move)
                {
                    Logic.FileOperations.Move(fileObjects, targetFolder.FullPath);
                }
                else if (effect == DragDropEffects.Copy)
                {
                    Logic.FileOperations.Copy(fileObjects, targetFolder.FullPath);
                }
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Error performing internal drop in TreeView", ex);
                throw;
            }
        }

        /// <summary>
        /// Always copies, whatever effect DragOver displayed; errors are logged and rethrown to
        /// TreeView_Drop as in PerformInternalDrop.
        /// </summary>
        private void PerformExternalDrop(List<string> filePaths, FileObject targetFolder)
        {
            try
            {
                if (!DragDropHelper.ValidateSourceAndTarget(filePaths, targetFolder.FullPath))
                {
                    return;
                }

                Logging.Internals.Log?.Info($"External drop in TreeView: {filePaths.Count} item(s) to {targetFolder.FullPath}");

                MelsaRa.Shared.FileSystem.Support.ShellFileOperation.Copy(filePaths, targetFolder.FullPath);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Error performing external drop in TreeView", ex);
                throw;
            }
        }
    }
}
