using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;

namespace MelsaRa.DiskCommander.WinApp.Main;

public partial class Content
{
	private void AttachSearchOptions()
	{
		// The guard keeps the handlers below from being subscribed twice, which would run every
		// reaction twice.
		if (SearchOptionsAttached)
			return;
		SearchOptionsAttached = true;
		DiskCommanderNavigation.SearchField.GotKeyboardFocus += SearchField_GotKeyboardFocus;
		DiskCommanderNavigation.SearchField.PreviewKeyDown += SearchField_PreviewKeyDown;
		DiskCommanderNavigation.SearchField.PreviewMouseLeftButtonDown += SearchField_PreviewMouseLeftButtonDown;
		SearchOptionsPopup.Opened += SearchOptionsPopup_Opened;
		PreviewMouseDown += Content_PreviewMouseDownForSearchOptions;
		SizeChanged += (_, _) => SizeSearchOptions();
		ResultHeader.ChangeRequested += ResultHeader_ChangeRequested;
		// Loaded fires every time the content joins the tree, so the handlers are detached first:
		// each switch away and back must not stack a subscription on the window.
		Loaded += (_, _) =>
		{
			var window = Window.GetWindow(this);
			if (window == null)
				return;
			window.Deactivated -= Window_DeactivatedForSearchOptions;
			window.Deactivated += Window_DeactivatedForSearchOptions;
			window.Activated -= Window_ActivatedForSearchOptions;
			window.Activated += Window_ActivatedForSearchOptions;
			window.LocationChanged -= Window_MovedForSearchOptions;
			window.LocationChanged += Window_MovedForSearchOptions;
			window.StateChanged -= Window_MovedForSearchOptions;
			window.StateChanged += Window_MovedForSearchOptions;
		};
	}

	private Popup SearchOptionsPopup => DiskCommanderNavigation.SearchOptionsPopup;

	/// <summary>
	/// Opening hands the one shared popup the drawer of the focused result and sizes it from the navigation bar's field.
	/// </summary>
	private void ShowSearchOptions()
	{
		// Focus can arrive while another application is in front; the popup is only opened when
		// this window is the foreground one.
		if (!IsWindowInFront())
			return;
		var flyout = SearchControl.OptionsFlyout;
		// The drawer changes with the focused result, so the event subscriptions move with it;
		// otherwise a drawer no longer shown would still resize or close the popup.
		if (!ReferenceEquals(ShownSearchOptions, flyout))
		{
			if (ShownSearchOptions != null)
			{
				ShownSearchOptions.ExpandedChanged -= SearchOptions_ExpandedChanged;
				ShownSearchOptions.CloseRequested -= SearchOptions_CloseRequested;
			}
			// WPF asserts when a popup adopts a child still logically owned by another parent, and
			// the flyout is normally still in the visual tree of the view it was loaded into.
			SearchOptionsPopup.Child = null;
			DetachFromParent(flyout);
			SearchOptionsPopup.Child = flyout;
			flyout.ExpandedChanged += SearchOptions_ExpandedChanged;
			flyout.CloseRequested += SearchOptions_CloseRequested;
			ShownSearchOptions = flyout;
		}
		// Prepared and sized before opening so the first frame already has the collapsed width.
		flyout.PrepareForShow();
		SizeSearchOptions();
		SearchOptionsPopup.IsOpen = true;
		// After the first layout pass the full expanded size is known.
		Dispatcher.BeginInvoke(DispatcherPriority.Loaded, SizeSearchOptions);
	}

	private void HideSearchOptions()
	{
		SearchOptionsPopup.IsOpen = false;
		// Closing also collapses the advanced part, so the next opening starts collapsed.
		ShownSearchOptions?.ShowAdvanced(false);
	}

	/// <summary>
	/// The advanced strip fills the field's column width and extends horizontally, leftward from the
	/// field's left edge, once expanded: up to <see cref="SearchOptionsExpandedWidth"/> when the pane
	/// is wide enough, never narrower than the column. Vertically the strip is capped so it stays
	/// within the area above the content's bottom edge.
	/// </summary>
	private void SizeSearchOptions()
	{
		var flyout = ShownSearchOptions;
		if (flyout == null)
			return;
		var field = DiskCommanderNavigation.SearchField;
		var fieldWidth = field.ActualWidth;
		// Before the first layout the field has no width, and transforming to an ancestor would
		// fail while not loaded.
		if (fieldWidth <= 0 || !IsLoaded)
			return;
		if (!flyout.IsExpanded)
		{
			// Collapsed, the drawer is the field's width plus the gutter, centred under the field
			// by shifting half the gutter left.
			flyout.Width = fieldWidth + SearchOptionsExpandedGutter;
			SearchOptionsPopup.HorizontalOffset = -SearchOptionsExpandedGutter / 2;
			RepositionSearchOptions();
			return;
		}
		// The field's left edge in this content's coordinates; its X is how far the strip can grow
		// leftward before leaving the content.
		var origin = field.TransformToAncestor(this).Transform(new Point(0, 0));
		// Example: field at X 300, width 250, gutter 20 gives 530 available; with an expanded
		// width of 480 the strip is 480 wide and the offset is 250 - 480 - 10 = -240, so the
		// strip's right edge stays on the field's right edge.
		var available = origin.X + fieldWidth - SearchOptionsExpandedGutter;
		// Clamped between the column width and the configured expanded width, so a narrow pane
		// still gets at least the field's width.
		var stripWidth = Math.Min(SearchOptionsExpandedWidth, Math.Max(fieldWidth, available));
		flyout.Width = stripWidth + SearchOptionsExpandedGutter;
		SearchOptionsPopup.HorizontalOffset = fieldWidth - stripWidth - SearchOptionsExpandedGutter / 2;
		// The advanced part is capped to the space left below the field.
		var spaceBelowField = ActualHeight - (origin.Y + field.ActualHeight) - SearchOptionsExpandedGutter;
		// The advanced part always gets at least 200, even when the space below is smaller, so it
		// may reach past the bottom edge in a short window.
		flyout.AdvancedMaxHeight = Math.Max(200, spaceBelowField - SearchOptionsChrome);
		RepositionSearchOptions();
	}

	/// <summary>
	/// An open popup neither clamps to the screen nor follows its owner's moves, so it is refitted
	/// whenever that may have happened, and its window layer is applied again each time too.
	/// </summary>
	private void RepositionSearchOptions()
	{
		if (!SearchOptionsPopup.IsOpen)
			return;
		// Nudging the offset by one and restoring it forces the open popup to recompute its
		// placement; setting the same value alone would not raise a change.
		var offset = SearchOptionsPopup.HorizontalOffset;
		SearchOptionsPopup.HorizontalOffset = offset + 1;
		SearchOptionsPopup.HorizontalOffset = offset;
		KeepSearchOptionsInWindowLayer();
	}

	/// <summary>
	/// A popup window is topmost by default; this moves it into the normal window layer so that
	/// other windows can pass over it.
	/// </summary>
	private void KeepSearchOptionsInWindowLayer()
	{
		// Before the popup has been shown its child has no window source yet, so there is nothing
		// to move into the normal layer.
		if (SearchOptionsPopup.Child is not Visual visual
			|| PresentationSource.FromVisual(visual) is not HwndSource popupSource
			|| popupSource.Handle == IntPtr.Zero)
			return;
		NativeMethods.SetWindowPos(popupSource.Handle, NativeMethods.HWND_NOTOPMOST, 0, 0, 0, 0,
			NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOACTIVATE);
	}

	/// <summary>Whether this content's window is the foreground window.</summary>
	private bool IsWindowInFront()
	{
		var window = Window.GetWindow(this);
		return window != null && new WindowInteropHelper(window).Handle is { } handle && handle != IntPtr.Zero
			&& NativeMethods.GetForegroundWindow() == handle;
	}

	private void SearchOptionsPopup_Opened(object sender, EventArgs e)
	{
		KeepSearchOptionsInWindowLayer();
	}

	private void Window_MovedForSearchOptions(object sender, EventArgs e)
	{
		RepositionSearchOptions();
	}

	private void Window_ActivatedForSearchOptions(object sender, EventArgs e)
	{
		// Deferred, so returning from a detail window restores the popup only if the field still
		// has the focus it meant to type into, rather than reacting to the activation handoff.
		Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
		{
			if (DiskCommanderNavigation.SearchField.IsKeyboardFocusWithin)
				ShowSearchOptions();
		});
	}

	/// <summary>
	/// A click into the field reopens the options, also when the field already has the focus.
	/// </summary>
	private void SearchField_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// When the field already has focus, GotKeyboardFocus does not fire again, so the click
		// reopens the popup here.
		if (!SearchOptionsPopup.IsOpen)
			ShowSearchOptions();
	}

	private void ResultHeader_ChangeRequested(object sender, EventArgs e)
	{
		SearchControl.FocusQuery();
	}

	private void SearchOptions_ExpandedChanged(object sender, EventArgs e)
	{
		SizeSearchOptions();
	}

	private void SearchOptions_CloseRequested(object sender, EventArgs e)
	{
		HideSearchOptions();
	}

	private void SearchField_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		ShowSearchOptions();
	}

	/// <summary>
	/// <c>Enter</c> closes the options and lets the key through; <c>Escape</c> closes them and is consumed.
	/// </summary>
	private void SearchField_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (!SearchOptionsPopup.IsOpen)
			return;
		switch (e.Key)
		{
			// Enter is left unhandled so the field still runs the search.
			case Key.Return:
				HideSearchOptions();
				break;
			case Key.Escape:
				HideSearchOptions();
				e.Handled = true;
				break;
		}
	}

	private void Window_DeactivatedForSearchOptions(object sender, EventArgs e)
	{
		HideSearchOptions();
	}

	/// <summary>
	/// Closes the search-options popup on a click outside the navigation search field and the drawer.
	/// </summary>
	private void Content_PreviewMouseDownForSearchOptions(object sender, MouseButtonEventArgs e)
	{
		if (!SearchOptionsPopup.IsOpen)
			return;
		var origin = e.OriginalSource as DependencyObject;
		// Clicks inside the field or the drawer keep the popup open; any other click under this
		// content closes it.
		if (IsWithin(origin, DiskCommanderNavigation.SearchField) || IsWithin(origin, ShownSearchOptions))
			return;
		HideSearchOptions();
	}

	private static void DetachFromParent(DependencyObject child)
	{
		switch (LogicalTreeHelper.GetParent(child))
		{
			case System.Windows.Controls.Panel panel when child is UIElement element:
				panel.Children.Remove(element);
				break;
			case System.Windows.Controls.ContentControl control:
				control.Content = null;
				break;
			case System.Windows.Controls.Decorator decorator:
				decorator.Child = null;
				break;
			case Popup popup:
				popup.Child = null;
				break;
		}
	}

	private static bool IsWithin(DependencyObject node, DependencyObject root)
	{
		// Popup content has no visual parent across the popup boundary, so the walk falls back to
		// the logical parent to reach the drawer from inside the popup.
		for (; node != null; node = VisualParentOf(node) ?? LogicalParentOf(node))
			if (ReferenceEquals(node, root))
				return true;
		return false;
	}

	/// <summary>The page's grid — what the view and its commands act on, whichever pane is active.</summary>
	public SortKeepingDataGrid SelectedDataGrid => IsSecondaryActive ? _secondaryPane.ShownGrid : PrimarySelectedDataGrid;

	/// <summary>The primary pane's grid as its own page shows it, ignoring which pane is active.</summary>
	internal SortKeepingDataGrid PrimarySelectedDataGrid => CurrentDestination switch
	{
		LocationDestination => FileListControl.DataGrid,
		ResultDestination { Kind: ResultKind.Marked } => MarkedListControl.DataGrid,
		ResultDestination { Kind: ResultKind.Analysis, Lens: AnalysisLens.LargestFiles } => LargestFilesControl.DataGrid,
		ResultDestination { Kind: ResultKind.Analysis, Lens: AnalysisLens.LargestFolders } => LargestFoldersControl.DataGrid,
		ResultDestination { Kind: ResultKind.Analysis, Lens: AnalysisLens.FileTypes } => FileTypesControl.DataGrid,
		ResultDestination { Kind: ResultKind.FilesInUse } => OpenFilesControl.DataGrid,
		ResultDestination { Kind: ResultKind.Comparison } => SnapshotsControl.DataGrid,
		_ => null
	};

	/// <summary>True if grid row selections can be used for an operation.</summary>
	internal bool IsAnyFileOrFolderSelectedInDataGrid => SelectedDataGrid is { SelectedItems.Count: > 0 } dataGrid
		&& (dataGrid == null || dataGrid.IsSelectedItemFileObject)
		&& SelectedDataGrid.SelectedItems.Cast<FileObject>().All(item => !item.IsVolumeOrSubRoot && !item.IsRoot);

	/// <summary>True if grid row selections are present, whether or not an operation can be started from them.</summary>
	public bool HasSelectedGridItems => SelectedDataGrid is { SelectedItems.Count: > 0 } dataGrid
		&& (dataGrid == null || dataGrid.IsSelectedItemFileObject);

	/// <summary>True while the primary pane shows an ordinary folder view.</summary>
	public bool IsOnFileList => CurrentDestination is LocationDestination;

	/// <summary>Gets ancestor parent container (shallow not deep)</summary>
	/// <typeparam name="T">Type of control</typeparam>
	/// <param name="d">Control to search upward</param>
	internal T GetParent<T>(DependencyObject d) where T : DependencyObject
	{
		T found = MelsaRa.Shared.Lib.UI.Support.TreeSearch.FindAncestor<T>(d);

		// Without a grid among the visual ancestors, the grid commands act on is returned instead.
		if (found == null && typeof(T) == typeof(SortKeepingDataGrid))
		{
			return SelectedDataGrid as T;
		}

		return found;
	}

	/// <summary>True if tree view control has any rows selected.</summary>
	public bool HasTreeViewItemsSelected => DiskCommanderTree.SelectedItem != null;

	/// <summary>True if grid items are selected in folder source</summary>
	public bool IsAnyFileObjectSelectedInDataGridOrTreeView => SelectedFolderSource == SelectedFolderSourceType.DataGrid
		? HasSelectedGridItems
		: HasTreeViewItemsSelected;

	/// <summary>True if the selected folder is read-only</summary>
	public bool IsAnyFileObjectSelectedInDataGridOrTreeViewReadOnly => SelectedFolderSource == SelectedFolderSourceType.DataGrid
		? SelectedFolder?.IsReadOnly ?? false
		: DiskCommanderTree?.SelectedItem?.IsReadOnly ?? false;

	/// <summary>True if the selected folder is virtual</summary>
	public bool IsAnyFileObjectSelectedInDataGridOrTreeViewVirtual => SelectedFolderSource == SelectedFolderSourceType.DataGrid
		? SelectedFolder?.IsVirtual ?? false
		: DiskCommanderTree?.SelectedItem?.IsVirtual ?? false;

	/// <summary>True if the selected folder is a volume or sub root</summary>
	public bool IsAnyFileObjectSelectedInDataGridOrTreeViewVolumeOrSubRoot => SelectedFolderSource == SelectedFolderSourceType.DataGrid
		? SelectedFolder?.IsVolumeOrSubRoot ?? false
		: DiskCommanderTree?.SelectedItem?.IsVolumeOrSubRoot ?? false;

	/// <summary>True if the selected folder is a volume</summary>
	public bool IsAnyFileObjectSelectedInDataGridOrTreeViewVolume => SelectedFolderSource == SelectedFolderSourceType.DataGrid
		? SelectedFolder?.IsVolume ?? false
		: DiskCommanderTree?.SelectedItem?.IsVolume ?? false;

	/// <summary>True if the selected folder is a sub root</summary>
	public bool IsAnyFileObjectSelectedInDataGridOrTreeViewSubRoot => SelectedFolderSource == SelectedFolderSourceType.DataGrid
		? SelectedFolder?.IsSubRoot ?? false
		: DiskCommanderTree?.SelectedItem?.IsSubRoot ?? false;

	/// <summary>The grid a selection command acts on now — the search results' grid on a search, else the selected grid.</summary>
	internal SortKeepingDataGrid SelectableGrid => CommandDestination is ResultDestination { Kind: ResultKind.Search }
		? SearchControl.DataGrid
		: SelectedDataGrid;

	/// <summary>Copies the selection's distinct paths, falling back to the folder when nothing is selected.</summary>
	internal void CopySelectedPaths()
	{
		// Search titles its results by query, so "the active folder" isn't a useful fallback there: copy the matches themselves.
		if (CommandDestination is ResultDestination { Kind: ResultKind.Search })
		{
			SearchControl.CopySelectedHitPaths();
			return;
		}

		// Only an empty or missing selection falls back to the command folder; with no folder
		// either, nothing is copied.
		var selection = SelectableGrid?.SelectedItemsClean;
		var targets = selection is { Count: > 0 }
			? selection
			: CommandFolder is { } folder ? [folder] : (IEnumerable<FileObject>)[];
		// Items without a path are skipped, and the clipboard is left untouched when no path
		// remains.
		var paths = targets
			.Select(item => item.FullPath)
			.Where(path => !string.IsNullOrEmpty(path))
			.ToList();
		if (paths.Count > 0)
			ClipboardEx.CopyTo(string.Join(Environment.NewLine, paths), false);
	}

	/// <summary>Selects every row of what is being listed.</summary>
	internal void SelectAllRows() => SelectableGrid?.SelectAll();

	/// <summary>Inverts the selection of what is being listed.</summary>
	internal void InvertRowSelection()
	{
		var dataGrid = SelectableGrid;
		if (dataGrid == null)
			return;
		// A set so each membership test during the inversion is constant time.
		var selected = new HashSet<object>(dataGrid.SelectedItems.Cast<object>());
		// Example: 3 of 100 rows selected: selecting all and removing 3 costs three removals
		// instead of adding 97 rows one by one.
		if (selected.Count * 2 < dataGrid.Items.Count)
		{
			// Mostly unselected, so the inversion is small: select everything, then give the few selected rows back.
			dataGrid.SelectAll();
			foreach (var selectedRow in selected)
				dataGrid.SelectedItems.Remove(selectedRow);
		}
		else
		{
			// Mostly selected, so the selection is cleared and only the few unselected rows are added.
			var unselectedRows = dataGrid.Items.Cast<object>().Where(row => !selected.Contains(row)).ToList();
			dataGrid.UnselectAll();
			foreach (var unselectedRow in unselectedRows)
				dataGrid.SelectedItems.Add(unselectedRow);
		}
	}

	/// <summary>The side-by-side pane, if it has been created.</summary>
	internal SecondaryFilePane SecondaryPane => _secondaryPane;

	/// <summary>Whether side-by-side folders are actually on screen — the toggle menu command's state follows this.</summary>
	internal bool IsSplitView => _secondaryPane != null && TabControl_Content.IsSecondaryPaneVisible;

	/// <summary>The pane that was activated last.</summary>
	internal FilePane ActivePane { get; private set; }

	/// <summary>True while the secondary pane is shown, active and has a folder.</summary>
	internal bool IsSecondaryActive => IsSplitView && ActivePane == FilePane.Secondary && _secondaryPane.Folder != null;

	/// <summary>Both panes, primary first.</summary>
	internal ContentPane[] Panes => [PaneOf(FilePane.Primary), PaneOf(FilePane.Secondary)];

	/// <summary>The state of <paramref name="pane"/>, created on first use.</summary>
	internal ContentPane PaneOf(FilePane pane) => pane == FilePane.Primary
		? _primaryPaneState ??= new ContentPane(this, FilePane.Primary)
		: _secondaryPaneState ??= new ContentPane(this, FilePane.Secondary);

	/// <summary>The pane commands act on.</summary>
	internal ContentPane CommandPane => PaneOf(IsSecondaryActive ? FilePane.Secondary : FilePane.Primary);

	/// <summary>The folder of the pane commands act on.</summary>
	internal FileObject CommandFolder => CommandPane.Folder;

	/// <summary>The destination of the pane commands act on.</summary>
	internal Destination CommandDestination => CommandPane.Destination;

	/// <summary>Drops from each pane's history the folders for which <paramref name="isGone"/> is true, so neither's Back or Forward lands on a place that no longer exists.</summary>
	internal void ForgetInHistories(Func<FileObject, bool> isGone)
	{
		foreach (var pane in Panes)
			pane.History?.Forget(isGone);
	}

	/// <summary>Raised when the secondary pane's folder changes.</summary>
	internal event EventHandler SecondaryFolderChanged;

	/// <summary>The place a free-up-space result is about for <paramref name="pane"/>: the primary's place, or the location of the secondary's shown result, else the pane's folder.</summary>
	internal FileObject FreeUpSpacePlaceIn(ContentPane pane)
		=> pane.IsPrimary ? FreeUpSpacePlace : _secondaryPane?.ShownResult?.Location ?? pane.Folder;

	/// <summary>Shows <paramref name="folder"/> within the secondary pane's current result.</summary>
	internal void ShowFolderInSecondaryResult(FileObject folder) => _secondaryPane?.ShowFolderInResult(folder);

	/// <summary>Opens an analysis lens for <paramref name="pane"/>; duplicates of the secondary pane open in a window of their own.</summary>
	internal void ShowLens(AnalysisLens lens, ContentPane pane)
	{
		// Duplicates from the secondary pane never replace either pane's content; they open in a
		// window of their own about the shown result's location, else the folder.
		if (lens == AnalysisLens.Duplicates && !pane.IsPrimary && _secondaryPane is { } secondary)
		{
			DuplicatesWindow.ShowFor(secondary.ShownResult?.Location ?? secondary.Folder);
			return;
		}
		// The primary pane, or a missing secondary pane, uses the single-pane path.
		if (pane.IsPrimary || _secondaryPane is not { } secondaryPane)
		{
			ShowLens(lens);
			return;
		}
		var registry = MainWindow.Instance?.Results;
		if (registry == null)
			return;
		var location = secondaryPane.Folder;
		var started = secondaryPane.ShownResult;
		var kind = FreeUpSpace.KindOf(lens);
		var anchor = FreeUpSpace.LocationOf(kind, started?.Location ?? location);
		// An existing result about the same place is reused, so opening a lens twice does not
		// start a second pass.
		var page = registry.FindAbout(kind, anchor) ?? registry.Start(kind, anchor, ResultParameters.None);
		// The secondary's folder is kept only when the analysis covers it; otherwise the page's
		// own location is shown.
		var folder = page.Kind == ResultKind.Analysis && location != null && ResultRegistry.Covers(page, location)
			? location
			: page.Location;
		ResultDestination destination = page.Kind == ResultKind.Analysis
			? new ResultDestination(ResultKind.Analysis, folder, lens)
			: (ResultDestination)page.Destination;
		// A page already shown in the primary pane is shown there rather than duplicated in the
		// secondary.
		if (SecondaryFilePane.CanShow(destination) && page.ShownIn != FilePane.Primary)
			ShowInSecondary(page, destination, folder);
		else
			ShowResult(page);
	}

	/// <summary>Starts a pass from <paramref name="pane"/>'s own folder; the primary pane uses its menu command.</summary>
	internal void StartPass(ResultKind kind, ContentPane pane)
	{
		if (pane.IsPrimary)
		{
			StartPass(kind);
			return;
		}
		RunVerbOn(FreeUpSpace.LocationOf(kind, pane.Folder), kind);
	}

	/// <summary>The secondary pane's largest files, falling back to the primary's control.</summary>
	internal LargestFilesControl SecondaryLargestFiles => _secondaryPane?.LargestFiles ?? LargestFilesControl;

	/// <summary>The secondary pane's largest files, if it has been built.</summary>
	internal LargestFilesControl SecondaryLargestFilesIfBuilt => _secondaryPane?.PageOfType<LargestFilesControl>();

	/// <summary>The open-files control commands act on: the secondary's own while it is the active pane.</summary>
	internal OpenFilesControl CommandOpenFilesControl => IsSecondaryActive
		? _secondaryPane.ShownOpenFiles ?? OpenFilesControl
		: OpenFilesControl;

	private bool OpensInSecondary(Destination destination) => IsSplitView
		&& ActivePane == FilePane.Secondary
		&& SecondaryFilePane.CanShow(destination);

	/// <summary>The pane a result opens in: the pane it is already shown in, else the active tab's pane,
	/// else what the destination decides.</summary>
	private ContentPane TargetPaneFor(ResultPage page, Destination destination)
	{
		// A result already on screen in a visible pane opens there again, whichever pane is
		// active.
		if (page?.ShownIn is { } shownIn && PaneOf(shownIn).IsVisible)
			return PaneOf(shownIn);
		return PaneOf(OpensInSecondary(destination) ? FilePane.Secondary : FilePane.Primary);
	}

	/// <summary>Shows <paramref name="page"/> in the secondary pane and makes that pane active.</summary>
	private void ShowInSecondary(ResultPage page, ResultDestination destination, FileObject folder)
	{
		if (_secondaryPane is not { } secondary || MainWindow.Instance?.Results is not { } registry)
			return;
		// Marked as shown in the secondary before showing, so lookups made while showing already
		// see where it lives.
		MarkShown(registry.Results, FilePane.Secondary, destination.Kind, folder, page);
		var search = destination.Kind == ResultKind.Search ? SearchHostOf(page) : null;
		secondary.ShowResult(destination, folder, page, search);
		if (FreeUpSpace.IsPass(page.Kind))
		{
			var lens = FreeUpSpace.LensOf(destination);
			// Every pass on the same result remembers the lens shown.
			foreach (var pass in registry.Results.Where(pass => ReferenceEquals(pass, page) || FreeUpSpace.SameResult(pass, page)))
				pass.LastLens = lens;
		}
		// Activation runs the after-change work itself; when the pane is already active it is run
		// directly, so either way it runs once.
		if (ActivePane != FilePane.Secondary)
			ActivatePane(FilePane.Secondary);
		else
			AfterActivePaneChanged();
	}
}
