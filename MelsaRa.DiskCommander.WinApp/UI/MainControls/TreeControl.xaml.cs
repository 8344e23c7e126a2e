/*
 * Drives the disk commander's folder tree. Clicks, right-clicks, keys and selection changes in the
 * TreeView become BrowseTo calls on the main window's content, and SelectPath lets other code
 * select a FileObject by walking its Parent chain and generating containers level by level.
 * Expanding a node loads its children on demand, with archives, remote folders and plain folders
 * each taking their own loader. ItemsSource is a CompositeCollection whose first item is a
 * pane-rows container, so the mouse, key and drag handlers first check whether an event came from
 * inside those rows. A flag set around BrowseTo stops SelectPath from scrolling when the selection
 * came from the tree itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.ContextMenus;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.FileSystem.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.DiskCommander.WinApp.Properties;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
	/// <summary>
	/// Interaction logic for TreeControl.xaml
	/// </summary>
	public partial class TreeControl : UserControl
	{
		/// <summary>
		/// Set on every left press, including already handled ones, when the press hit a
		/// ToggleButton inside a row. The next left button up consumes and clears it, so expanding
		/// a node does not also browse to it.
		/// </summary>
		private bool IsPressOnExpander;
		/// <summary>
		/// True only while SelectFolderFromTree is inside BrowseTo. ShouldScrollTo reads it so that
		/// a selection coming from the tree does not scroll the view.
		/// </summary>
		private bool IsSelectionFromTreeClick;

		// Drag and drop support fields
		private DragThreshold _dragThreshold;
		/// <summary>
		/// Keeps TreeView_MouseMove from starting a second drag while DoDragDrop is still running.
		/// It is cleared in the finally block of StartDragOperation.
		/// </summary>
		private bool _isDragging;

		/// <summary>
		/// Bumped whenever the home folder pins change, so the pin glyphs are refreshed.
		/// </summary>
		public static readonly DependencyProperty HomePinsVersionProperty = DependencyProperty.Register(
			nameof(HomePinsVersion), typeof(int), typeof(TreeControl), new PropertyMetadata(0));

		/// <summary>
		/// Incremented by the HomeFolders.Changed handler in the constructor. Its value carries no
		/// meaning; only the change notification it raises matters.
		/// </summary>
		public int HomePinsVersion
		{
			get => (int)GetValue(HomePinsVersionProperty);
			set => SetValue(HomePinsVersionProperty, value);
		}

		/// <summary>
		/// Toggles the pin of the clicked entry. Entries for which HomeFolders.KeyOf returns null
		/// cannot be pinned and are ignored. The event is marked handled in every case so the click
		/// stops bubbling.
		/// </summary>
		private void HomePin_Click(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement { DataContext: FileObject file })
			{
				var key = HomeFolders.KeyOf(file);
				if (key != null)
				{
					if (HomeFolders.IsPinned(key))
						HomeFolders.Unpin(key);
					else
						HomeFolders.Pin(key);
				}
			}
			e.Handled = true;
		}

		private void TreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			IsPressOnExpander = IsInExpander(e.OriginalSource);
		}

		/// <summary>
		/// Walks up from the hit element to its containing TreeViewItem and returns true if a
		/// ToggleButton lies on the way. Visual and Visual3D nodes use the visual tree, and other
		/// elements fall back to the logical tree, because VisualTreeHelper.GetParent throws for
		/// non-visuals.
		/// </summary>
		private static bool IsInExpander(object source)
		{
			var parent = source as DependencyObject;
			while (parent != null && parent is not TreeViewItem)
			{
				if (parent is ToggleButton)
					return true;
				parent = parent is Visual || parent is System.Windows.Media.Media3D.Visual3D
					? VisualTreeHelper.GetParent(parent)
					: LogicalTreeHelper.GetParent(parent);
			}
			return false;
		}


		public TreeControl()
		{
			InitializeComponent();
			// InitializePaneRows sets ItemsSource and hooks DataContextChanged, so the tree has
			// its composite source before any data context arrives.
			InitializePaneRows();
			InitializeDragAndDrop();
			TreeViewControl.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(TreeViewItem_Expanded));
			// handledEventsToo is true so the expander check still runs when the ToggleButton or
			// TreeViewItem has already handled the press.
			TreeViewControl.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(TreeView_PreviewMouseLeftButtonDown), true);
			// A pin change can affect any entry, so every pin button re-reads its own glyph.
			HomeFolders.Changed += (_, _) => HomePinsVersion++;
		}

		public FileObject SelectedItem
		{
			// Returns null after ClearSelection left the selection stale, even though
			// TreeView.SelectedItem may still report the old item.
			get { return IsSelectionStale ? null : TreeViewControl.SelectedItem as FileObject; }
		}

		// Set by ClearSelection until a new selection is made - otherwise the
		// previously selected item would be read straight back out of the TreeView.
		private bool IsSelectionStale { get; set; }

		/// <summary>
		/// Reads or sets the expanded state of the container for SelectedItem, searching nested
		/// generators. It is null when there is no selection or no generated container. Setting
		/// null collapses the node, since only true expands it.
		/// </summary>
		public bool? IsSelectedItemExpanded
		{
			get
			{
				var item = TreeViewEx.ContainerFromItemRecursive(TreeViewControl.ItemContainerGenerator, SelectedItem);
				return item?.IsExpanded;
			}
			set
			{
				var item = TreeViewEx.ContainerFromItemRecursive(TreeViewControl.ItemContainerGenerator, SelectedItem);
				if (item != null && item.IsExpanded != value)
				{
					item.IsExpanded = value == true;
				}
			}
		}

		public ItemContainerGenerator ItemContainerGenerator
		{
			get { return TreeViewControl.ItemContainerGenerator; }
		}

		/// <summary>
		/// Deselects by finding the selected item's generated container. If none is found, the item
		/// stays selected in the TreeView but SelectedItem reports null through the stale flag.
		/// </summary>
		public void ClearSelection()
		{
			// Marked stale first: an item may still be selected inside a node whose
			// container has not been generated yet.
			IsSelectionStale = true;
			if (TreeViewControl.SelectedItem == null)
				return;

			if (ClearSelectedContainer(TreeViewControl.ItemContainerGenerator))
				IsSelectionStale = false;
		}

		/// <summary>
		/// Depth-first search through generated containers only. It returns true as soon as one
		/// selected container is found and cleared, so at most one item is deselected. Items whose
		/// containers are not generated are skipped.
		/// </summary>
		private static bool ClearSelectedContainer(ItemContainerGenerator generator)
		{
			foreach (var item in generator.Items)
			{
				if (generator.ContainerFromItem(item) is not TreeViewItem container)
					continue;

				if (container.IsSelected)
				{
					container.IsSelected = false;
					return true;
				}

				// only expanded nodes have generated child containers
				if (container.IsExpanded && ClearSelectedContainer(container.ItemContainerGenerator))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Selects the given node, optionally expanding its ancestors on the way.
		/// </summary>
		public bool SelectPath(FileObject target, bool expandOnTheWay)
		{
			// collect the chain from target up to the tree root
			var chain = new Stack<FileObject>();
			// Pushing from the target upward leaves the topmost ancestor on top of the stack, so
			// popping walks from the root down. For a target C whose parent is B and grandparent
			// A, the pops come as A, B, C.
			for (FileObject node = target; node != null; node = node.Parent)
				chain.Push(node);

			ItemsControl current = TreeViewControl;

			while (chain.Count > 0)
			{
				var node = chain.Pop();

				var container = current.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
				if (container == null)
				{
					// Container may exist but not be measured/generated yet
					current.UpdateLayout();
					container = current.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
				}

				// A root node without a container is skipped, and its child is then looked up in
				// the same ItemsControl. A missing container for any other node ends the walk with
				// false.
				if (container == null)
				{
					if (!node.IsRoot)
						return false;
					continue;
				}

				// Scrolls only when needed, then selects. Clearing the stale flag makes
				// SelectedItem report this node again.
				if (chain.Count == 0)
				{
					// final node
					if (ShouldScrollTo(container))
						container.BringIntoView();
					container.IsSelected = true;
					IsSelectionStale = false;
					return true;
				}

				// Without expandOnTheWay, a collapsed ancestor ends the walk with false. With it,
				// the ancestor is expanded and laid out so its children get containers; setting
				// IsExpanded also raises Expanded, which loads the children.
				if (!container.IsExpanded)
				{
					if (!expandOnTheWay)
						return false;
					container.IsExpanded = true;
					container.UpdateLayout();
				}

				// Make sure the next container can be materialized by using VirtualizingPanel scrolling
				if (expandOnTheWay)
				{
					// A virtualizing panel only generates containers near the viewport. When the
					// next child has none, the item at its index is scrolled to and the layout
					// rerun, so the next iteration can find it.
					var next = chain.Peek();
					if (container.ItemContainerGenerator.ContainerFromItem(next) == null)
					{
						int index = ((CollectionView)container.Items).IndexOf(next);
						if (index >= 0)
						{
							TreeViewHelper.ScrollToIndex(container, index);
							container.UpdateLayout();
						}
					}
				}

				current = container;
			}

			// Reached only when the stack empties without the final-node branch running, which
			// happens when the last node was a skipped root.
			return false;
		}

		/// <summary>
		/// Never scrolls for selections coming from a tree click. Always scrolls for an item that
		/// is not visible, or whose header cannot be located in the scroll presenter. Otherwise it
		/// scrolls only when the header crosses an edge: in a presenter 300 high, a header with top
		/// -4 or bottom 310 triggers a scroll.
		/// </summary>
		private bool ShouldScrollTo(TreeViewItem treeViewItem)
		{
			if (IsSelectionFromTreeClick)
				return false;

			if (!treeViewItem.IsVisible)
				return true;

			// Check whether the item is entirely visible within the tree control
			var scrollContentPresenter = TreeViewHelper.FindVisualChild<ScrollContentPresenter>(TreeViewControl);
			var headerPart = treeViewItem.Template?.FindName("PART_Header", treeViewItem) as FrameworkElement;
			if (scrollContentPresenter != null && headerPart != null && scrollContentPresenter.IsAncestorOf(headerPart))
			{
				var bounds = headerPart
					.TransformToAncestor(scrollContentPresenter)
					.TransformBounds(new Rect(0, 0, headerPart.ActualWidth, headerPart.ActualHeight));

				return bounds.Top < 0 || bounds.Bottom > scrollContentPresenter.ActualHeight;
			}

			return true;
		}

		/// <summary>
		/// Handles Expanded for any nested item, so OriginalSource, not sender, identifies the
		/// expanded node. The three branches are tried in order and the first match returns:
		/// browsable archives without children, then remote non-file nodes, then folders.
		/// </summary>
		private static void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource is TreeViewItem routedItem
				&& routedItem.DataContext is FileObject expandedNode
				&& expandedNode.IsBrowsableArchive
				&& !expandedNode.HasChildren)
			{
				expandedNode.LoadArchiveForTree();
				return;
			}

			// Remote storage nodes load children lazily, network-bound - keep it off the UI
			// thread so an unavailable drive or host does not freeze the tree
			if (e.OriginalSource is TreeViewItem remoteItem
				&& remoteItem.DataContext is FileObject remoteNode
				&& remoteNode.IsRemote
				&& !remoteNode.IsFile)
			{
				_ = ExpandRemoteFolderAsync(remoteNode, remoteItem);
				return;
			}

			// The ItemsSource binding is re-read only when LoadFolderForTree returns true.
			if (e.OriginalSource is TreeViewItem item && item.DataContext is FileObject folder
				&& folder.IsFolder && folder.LoadFolderForTree())
			{
				item.GetBindingExpression(ItemsControl.ItemsSourceProperty)?.UpdateTarget();
			}
		}

		/// <summary>
		/// Awaited without ConfigureAwait, so when started on the UI thread the continuation
		/// returns to it before touching the TreeViewItem's binding.
		/// </summary>
		private static async System.Threading.Tasks.Task ExpandRemoteFolderAsync(FileObject folder, TreeViewItem item)
		{
			await folder.LoadRemoteChildrenAsync();
			item.GetBindingExpression(ItemsControl.ItemsSourceProperty)?.UpdateTarget();
		}

		/// <summary>
		/// Browsing on left button up, and not only on selection change, means clicking the already
		/// selected node browses again. Expander presses, pane rows and group headings are
		/// excluded.
		/// </summary>
		private void DiskCommanderTree_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (IsPressOnExpander)
			{
				IsPressOnExpander = false;
				return;
			}

			if (IsInPaneRows(e.OriginalSource) || IsOnGroupHeading(e.OriginalSource))
				return;

			TreeViewItem_Selected(sender, e);
		}

		/// <summary>
		/// Cancels the running scan of the folder bound to the clicked element, then marks the
		/// click handled so it stops bubbling.
		/// </summary>
		private void CancelScan_Click(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement { DataContext: FileObject folder })
			{
				folder.CancelRun();
			}
			e.Handled = true;
		}

		private void StartScan_Click(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement { DataContext: FileObject folder })
			{
				MainWindow.Instance?.StartScan(folder, false, false, true);
			}
			e.Handled = true;
		}

		/// <summary>
		/// A right press selects and browses to the node under the pointer and focuses it, so the
		/// context menu built on button up refers to that node.
		/// </summary>
		private void TreeViewItem_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (IsInPaneRows(e.OriginalSource))
				return;

			TreeViewItem treeViewItem = GetParent<TreeViewItem>((DependencyObject)e.OriginalSource);

			if (treeViewItem?.DataContext is FileObject fo)
			{
				SelectFolderFromTree(fo);
				treeViewItem.Focus();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Expands the fixed group roots in a set order and selects the first local drive, which
		/// browses to it. Groups without children are collapsed by ExpandSubRoot. The remote
		/// storage group is only expanded when it has children, and is never hidden here.
		/// </summary>
		public void ExpandRoot()
		{
			ExpandSubRoot(FileObject.Computer);

			TreeViewItem localDrivesRoot = ExpandSubRoot(FileObject.LocalDrives);
			if (localDrivesRoot != null)
			{
				TreeViewItem first = TreeViewHelper.ContainerFromItem(TreeViewControl, ((CollectionView)localDrivesRoot.Items).GetItemAt(0));
				if (first != null)
				{
					first.IsSelected = true;
					SelectFolderFromTreeView();
				}
			}

			ExpandSubRoot(FileObject.NetworkDrives);

			var remoteStoragesGroup = FileObject.RemoteStoragesGroup;
			if (remoteStoragesGroup != null)
			{
				if (remoteStoragesGroup.Children?.Count > 0)
				{
					TreeViewItem remoteStoragesRoot =
						TreeViewHelper.ContainerFromItem(TreeViewControl, remoteStoragesGroup);
					if (remoteStoragesRoot != null)
						remoteStoragesRoot.IsExpanded = true;
				}
			}

			ExpandSubRoot(FileObject.LoadedSnapshots);
			ExpandSubRoot(FileObject.MountedDrives);
			ExpandSubRoot(FileObject.RememberedDrivesGroup);
		}

		/// <summary>
		/// Returns the group's container even when it is hidden. The loaded-snapshots group drops
		/// any local Visibility so its default or style value applies. Other groups are shown and
		/// expanded only with at least one child; for example, an empty network-drives group is
		/// collapsed.
		/// </summary>
		public TreeViewItem ExpandSubRoot(FileObject subRoot)
		{
			TreeViewItem treeViewItem = null;
			if (subRoot != null)
			{
				treeViewItem = TreeViewHelper.ContainerFromItem(TreeViewControl, subRoot);
				if (treeViewItem != null)
				{
					if (subRoot.IsLoadedSnapshots)
					{
						treeViewItem.ClearValue(UIElement.VisibilityProperty);
					}
					else if (subRoot.HasChildren && subRoot.Children?.Count > 0)
					{
						treeViewItem.Visibility = Visibility.Visible;
						treeViewItem.IsExpanded = true;
					}
					else
					{
						// Crop - subroot has no children
						treeViewItem.Visibility = Visibility.Collapsed;
					}
				}
			}
			return treeViewItem;
		}

		private void DiskCommanderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			SelectFolderFromTreeView();
		}

		private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
		{
			SelectFolderFromTreeView();
		}

		/// <summary>
		/// Clears the stale flag because the TreeView itself now reports a fresh selection.
		/// </summary>
		private void SelectFolderFromTreeView()
		{
			var selectedFolder = TreeViewControl.SelectedItem as FileObject;
			IsSelectionStale = false;
			SelectFolderFromTree(selectedFolder);
		}

		#region IsSelectionActive attached property

		public static bool GetIsSelectionActive(DependencyObject element)
		{
			return (bool)element.GetValue(IsSelectionActiveProperty);
		}

		public static void SetIsSelectionActive(DependencyObject element, bool value)
		{
			element.SetValue(IsSelectionActiveProperty, value);
		}

		/// <summary>
		/// Inherited attached property that defaults to true. Setting IsSelectionActive on the
		/// control flows down to every descendant that does not set it itself.
		/// </summary>
		public static readonly DependencyProperty IsSelectionActiveProperty =
			DependencyProperty.RegisterAttached(
				"IsSelectionActive",
				typeof(bool),
				typeof(TreeControl),
				new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

		public bool IsSelectionActive
		{
			get => (bool)GetValue(IsSelectionActiveProperty);
			set => SetValue(IsSelectionActiveProperty, value);
		}

				#endregion

		/// <summary>
		/// The try/finally keeps the tree-click flag true only for the duration of BrowseTo and
		/// resets it even if BrowseTo throws. If browsing leads back into SelectPath, that call
		/// skips scrolling.
		/// </summary>
		private void SelectFolderFromTree(FileObject selectedFolder)
		{
			IsSelectionFromTreeClick = true;
			try
			{
				var window = MainWindow.Instance;
				if (window == null)
					return;
				window.DiskCommanderContent.BrowseTo(selectedFolder);
			}
			finally
			{
				IsSelectionFromTreeClick = false;
			}
		}

		/// <summary>
		/// Builds a fresh context menu for the clicked node each time, replacing any menu the item
		/// held before.
		/// </summary>
		private void TreeViewItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (sender is not TreeViewItem item)
				return;

			if (item.DataContext is FileObject fo)
				item.ContextMenu = MainWindow.Instance?.DiskCommanderContent.Menus.GetContextMenu(ContextMenuType.TreeView, new[] { fo });
		}

		/// <summary>
		/// Checks first-level keyboard shortcuts while working with the treeview
		/// </summary>
		public void DiskCommanderTree_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Keys pressed inside the pane rows are left to those rows. All other keys are
			// forwarded together with the tree's selected node.
			if (IsInPaneRows(e.OriginalSource))
				return;

			if (TreeViewControl.SelectedItem is FileObject fo)
				MainWindow.Instance?.DiskCommanderContent.HandlePreviewKeyDown([fo], e);
		}

		private T GetParent<T>(DependencyObject d) where T : DependencyObject
			=> MelsaRa.Shared.Lib.UI.Support.TreeSearch.FindAncestor<T>(d);

		#region Drag and Drop


		/// <summary>
		/// The predicate excludes presses on a scrollbar, so dragging a scrollbar thumb never
		/// counts toward the drag threshold.
		/// </summary>
		private void InitializeDragAndDrop()
		{
			TreeViewControl.AllowDrop = true;
			// Clicks on a scrollbar never start a drag
			_dragThreshold = new DragThreshold(TreeViewControl,
				e => e.OriginalSource is DependencyObject d && IsElementInScrollBar(d));
			TreeViewControl.MouseMove += TreeView_MouseMove;
			TreeViewControl.DragOver += TreeView_DragOver;
			TreeViewControl.Drop += TreeView_Drop;
		}

		/// <summary>
		/// Unlike IsInExpander, it walks all the way to the top of the tree, so a scrollbar
		/// anywhere above the element, including the tree's own, matches.
		/// </summary>
		private bool IsElementInScrollBar(DependencyObject element)
		{
			// Check if the clicked element is part of a scrollbar
			var parent = element;
			while (parent != null)
			{
				if (parent is System.Windows.Controls.Primitives.ScrollBar)
					return true;
				parent = parent is Visual || parent is System.Windows.Media.Media3D.Visual3D
					? VisualTreeHelper.GetParent(parent)
					: LogicalTreeHelper.GetParent(parent);
			}
			return false;
		}

		#region Pane rows (first-level row heads living inside the tree itself)

		/// <summary>
		/// One container is reused across rebuilds, so the header set by SetPaneRows survives data
		/// context changes.
		/// </summary>
		private readonly PaneRowsItem _paneHead = new PaneRowsItem();

		private void InitializePaneRows()
		{
			if (TryFindResource("PaneSlotStyle") is Style slotStyle)
				_paneHead.Style = slotStyle;

			// Each data context change replaces the whole ItemsSource, keeping the pane head at
			// index 0.
			DataContextChanged += (_, _) => RebuildItems();
			RebuildItems();

			// Group headings are kept open
			TreeViewControl.AddHandler(TreeViewItem.CollapsedEvent, new RoutedEventHandler(KeepHeadingOpen));
		}

		/// <summary>
		/// Re-expands a group heading as soon as it collapses. PaneRowsItem is excluded by
		/// IsGroupHeading.
		/// </summary>
		private void KeepHeadingOpen(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource is TreeViewItem item)
			{
				if (IsGroupHeading(item))
					item.IsExpanded = true;
			}
		}

		private static bool IsGroupHeading(TreeViewItem item)
		{
			return item is not PaneRowsItem && PaneGroupHeadingStyleSelector.IsHeading(item.DataContext);
		}

		/// <summary>
		/// Finds the nearest TreeViewItem above the source and checks whether it is a heading, so
		/// clicks inside a heading row do not browse.
		/// </summary>
		private bool IsOnGroupHeading(object source)
		{
			var parent = source as DependencyObject;
			while (parent != null && parent is not TreeViewItem)
			{
				parent = parent is Visual || parent is System.Windows.Media.Media3D.Visual3D
					? VisualTreeHelper.GetParent(parent)
					: LogicalTreeHelper.GetParent(parent);
			}

			return parent is TreeViewItem item && IsGroupHeading(item);
		}

		public void SetPaneRows(UIElement head)
		{
			_paneHead.Header = head;
		}

		/// <summary>
		/// A null or non-enumerable DataContext yields an empty container, leaving only the pane
		/// head.
		/// </summary>
		private void RebuildItems()
		{
			// The pane rows stay the first item, followed by the tree's own roots.
			TreeViewControl.ItemsSource = new CompositeCollection
			{
				_paneHead,
				new CollectionContainer { Collection = DataContext as System.Collections.IEnumerable ?? Array.Empty<object>() }
			};
		}

		/// <summary>
		/// Stops at TreeViewControl, so only elements inside the tree are checked.
		/// </summary>
		private bool IsInPaneRows(object source)
		{
			var parent = source as DependencyObject;
			while (parent != null && parent != TreeViewControl)
			{
				if (parent is PaneRowsItem)
					return true;
				parent = parent is Visual || parent is System.Windows.Media.Media3D.Visual3D
					? VisualTreeHelper.GetParent(parent)
					: LogicalTreeHelper.GetParent(parent);
			}
			return false;
		}

		#endregion

		/// <summary>
		/// Starts at most one drag per press. The threshold must be exceeded, the press must not be
		/// on a scrollbar or the pane rows, and the selected node must not be a root, group root or
		/// remote connection. The dragged node is the selected item, not the item under the
		/// pointer.
		/// </summary>
		private void TreeView_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed && !_isDragging)
			{
				if (e.OriginalSource is DependencyObject d && IsElementInScrollBar(d))
					return;

				// the pane rows live inside the tree as its first item
				if (IsInPaneRows(e.OriginalSource))
					return;

				// GetPosition(null) measures relative to the window, matching the positions the
				// threshold tracks.
				if (_dragThreshold?.IsExceeded(e.GetPosition(null)) == true)
				{
					var selectedItem = TreeViewControl.SelectedItem as FileObject;
					if (selectedItem != null && !selectedItem.IsRootOrSubRoot && !selectedItem.IsRemoteConnection) // Prevent dragging special folders
					{
						_isDragging = true;
						StartDragOperation(selectedItem);
					}
				}
			}
		}

		/// <summary>
		/// DoDragDrop blocks until the drop ends, so the finally block re-arms dragging only
		/// afterwards. Archive entries are extracted first and offered as copy-only file drops, and
		/// a null extraction result cancels the drag.
		/// </summary>
		private void StartDragOperation(FileObject selectedItem)
		{
			try
			{
				var fileObjects = new FileObjectCollection { selectedItem };

				var dataObject = DragDropHelper.CreateInternalDragData(fileObjects);

				var allowedEffects = DragDropHelper.AllowedEffects(fileObjects);
				if (allowedEffects == DragDropEffects.None)
					return;

				if (selectedItem.IsArchiveEntry)
				{
					var paths = ArchiveExtraction.ExtractForDrag(new[] { selectedItem });
					if (paths == null)
						return;

					dataObject.SetData(DataFormats.FileDrop, paths.ToArray());
					allowedEffects = DragDropEffects.Copy;
				}

				Internals.Log?.Info($"Starting drag operation from TreeView with: {selectedItem.FullPath}");
				var result = DragDrop.DoDragDrop(TreeViewControl, dataObject, allowedEffects);
				Internals.Log?.Debug($"Drag operation completed with effect: {result}");
			}
			catch (Exception ex)
			{
				Internals.Log?.Error("Error starting drag operation from TreeView", ex);
			}
			finally
			{
				_isDragging = false;
				_dragThreshold?.Reset();
			}
		}

		/// <summary>
		/// Sets the drag effect. It is None over an invalid target or with unusable external data;
		/// otherwise it is picked from the allowed effects, the key states and whether the data is
		/// internal. Exceptions are logged and turn the effect into None.
		/// </summary>
		private void TreeView_DragOver(object sender, DragEventArgs e)
		{
			try
			{
				// Get the TreeViewItem under the mouse
				var treeViewItem = GetTreeViewItemUnderMouse(e);
				var targetFolder = treeViewItem?.DataContext as FileObject;

				bool isInternalDrag = DragDropHelper.IsInternalDrag(e.Data);

				if (!DragDropHelper.IsValidDropTarget(targetFolder))
				{
					e.Effects = DragDropEffects.None;
					e.Handled = true;
					return;
				}

				if (!isInternalDrag && !DragDropHelper.IsValidDragData(e.Data))
				{
					e.Effects = DragDropEffects.None;
					e.Handled = true;
					return;
				}

				e.Effects = DragDropHelper.GetDragEffect(e.AllowedEffects, e.KeyStates, isInternalDrag);
				e.Handled = true;
			}
			catch (Exception ex)
			{
				Internals.Log?.Error("Error during drag over in TreeView", ex);
				e.Effects = DragDropEffects.None;
				e.Handled = true;
			}
		}

		/// <summary>
		/// Validates the target again, then passes the actual work to DragDropHelper.AfterDrag
		/// along with an error text. Right-button internal drags open a drop menu and use the
		/// effect chosen there; other internal drops use the key-derived effect.
		/// </summary>
		private void TreeView_Drop(object sender, DragEventArgs e)
		{
			try
			{
				// Get the TreeViewItem under the mouse
				var treeViewItem = GetTreeViewItemUnderMouse(e);
				var targetFolder = treeViewItem?.DataContext as FileObject;

				if (!DragDropHelper.IsValidDropTarget(targetFolder))
				{
					MessageBoxEx.Show(Properties.Resources.DragDrop_Error_NoTargetFolder, "Contoso DiskCommander", MessageBoxButton.OK, MessageBoxImage.Warning, false);
					e.Handled = true;
					return;
				}

				if (DragDropHelper.IsInternalDrag(e.Data))
				{
					var fileObjects = DragDropHelper.GetInternalDragData(e.Data);
					if (fileObjects != null && fileObjects.Count > 0)
					{
						var targetFolderForLambda = targetFolder;
						var effect = DragDropHelper.GetDragEffect(e.AllowedEffects, e.KeyStates, true);
						if (DragDropHelper.IsRightButtonDrag)
						{
							var allowed = e.AllowedEffects;
							DragDropHelper.AfterDrag(() =>
								{
									DragDropHelper.DropMenu(
										fileObjects,
										targetFolderForLambda,
										allowed,
										chosen => PerformInternalDrop(fileObjects, targetFolderForLambda, chosen)).IsOpen = true;
								},
								"Error showing the drop menu in TreeView");
						}
						else
						{
							DragDropHelper.AfterDrag(() => PerformInternalDrop(fileObjects, targetFolderForLambda, effect), "Error performing internal drop in TreeView");
						}
					}
				}
				else
				{
					var filePaths = DragDropHelper.GetFilePathsFromDragData(e.Data);
					if (filePaths != null && filePaths.Count > 0)
					{
						var paths = filePaths;
						var target = targetFolder;
						DragDropHelper.AfterDrag(() =>
							{
								PerformExternalDrop(paths, target);
							},
							"Error performing external drop in TreeView");
					}
				}

				e.Handled = true;
			}
			catch (Exception ex)
			{
				Internals.Log?.Error("Error during drop operation in TreeView", ex);
				MessageBoxEx.Show(Properties.Resources.DragDrop_Error_OperationFailed, "Contoso DiskCommander", MessageBoxButton.OK, MessageBoxImage.Error, false);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Hit-tests at the pointer and walks up to the enclosing TreeViewItem. A drop on empty
		/// space gives null, which IsValidDropTarget then judges.
		/// </summary>
		private TreeViewItem GetTreeViewItemUnderMouse(DragEventArgs e)
		{
			var position = e.GetPosition(TreeViewControl);
			var hitTestResult = VisualTreeHelper.HitTest(TreeViewControl, position);

			if (hitTestResult?.VisualHit != null)
				return GetParent<TreeViewItem>(hitTestResult.VisualHit);

			return null;
		}

		/// <summary>
		/// Transfers involving remote storage are routed first. Otherwise the paths are validated
		/// against the target and a Move or Copy is started; any other effect, such as None or
		/// Link, does nothing. Errors are logged and rethrown to the caller.
		/// </summary>
		private void PerformInternalDrop(FileObjectCollection fileObjects, FileObject targetFolder, DragDropEffects effect)
		{
			try
			{
				// Transfers that involve remote storage take their own path
				if (RemoteTransferCommands.Concerns(fileObjects, targetFolder))
				{
					RemoteTransferCommands.Transfer(fileObjects.ToList(), targetFolder, effect == DragDropEffects.Move);
					return;
				}

				if (!DragDropHelper.ValidateSourceAndTarget(
						FileObjectCollection.GetPaths(fileObjects, false), targetFolder.FullPath ?? string.Empty))
				{
					return;
				}

				Internals.Log?.Info($"Internal drop in TreeView: {fileObjects.Count} item(s) to {targetFolder.FullPath} with effect {effect}");

				if (effect == DragDropEffects.Move)
				{
					FileOperations.Move(fileObjects, targetFolder.FullPath);
				}
				else if (effect == DragDropEffects.Copy)
				{
					FileOperations.Copy(fileObjects, targetFolder.FullPath);
				}
			}
			catch (Exception ex)
			{
				Internals.Log?.Error("Error performing internal drop in TreeView", ex);
				throw;
			}
		}

		/// <summary>
		/// External paths go to a remote upload, or, after validation, to a shell copy whose
		/// collision names come from FileOperations.RenameOnCollision. externalTarget captures the
		/// path for the lambda passed to ShellOperationRunner.Run.
		/// </summary>
		private void PerformExternalDrop(List<string> filePaths, FileObject targetFolder)
		{
			try
			{
				if (targetFolder.IsRemote)
				{
					RemoteTransferCommands.Upload(filePaths, targetFolder);
					return;
				}

				if (!DragDropHelper.ValidateSourceAndTarget(filePaths, targetFolder.FullPath))
				{
					return;
				}

				Internals.Log?.Info($"External drop in TreeView: {filePaths.Count} item(s) to {targetFolder.FullPath}");

				// External files are always copied
				var externalTarget = targetFolder.FullPath;
				ShellOperationRunner.Run("Copy", () =>
					ShellFileOperation.Copy(filePaths, externalTarget, FileOperations.RenameOnCollision(filePaths, externalTarget)));
			}
			catch (Exception ex)
			{
				Internals.Log?.Error("Error performing external drop in TreeView", ex);
				throw;
			}
		}

		#endregion
	}
}
