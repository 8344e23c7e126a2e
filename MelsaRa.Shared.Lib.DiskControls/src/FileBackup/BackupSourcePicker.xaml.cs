/*
 * A WPF control that shows backup sources either as tiles or in a data grid. Users mark sources
 * through each item's Selected flag and a three-state mark-all box. Add, edit, remove, refresh and
 * cancel are only raised as events; the control never adds or removes items. ItemsSource drives
 * the display: when the property changes or the collection raises CollectionChanged, Refresh
 * recomputes the summary, mark-all state, empty hint, button enablement and column layout, then
 * redraws the tiles. Marking (the Selected flag) is separate from grid row selection
 * (SelectedItems), which drives only the Edit and Remove buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.Shared.Lib.DiskControls.Properties;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup;

/// <summary> Multi-select widget for backup sources with Mark-all column and Add/Edit/Remove buttons. </summary>
public partial class BackupSourcePicker : UserControl
{
	/// <summary>
	/// Any IEnumerable is accepted, but every computation here keeps only the elements that are
	/// IBackupSource. The change callback moves the CollectionChanged subscription from the old
	/// collection to the new one.
	/// </summary>
	public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
		nameof(ItemsSource), typeof(IEnumerable), typeof(BackupSourcePicker),
		new PropertyMetadata(null, OnItemsSourceChanged));

	/// <summary>
	/// Defaults to Tiles. A change re-evaluates the Remove button, which is shown only in Details
	/// mode.
	/// </summary>
	public static readonly DependencyProperty ViewModeProperty = DependencyProperty.Register(
		nameof(ViewMode), typeof(BackupSourceViewMode), typeof(BackupSourcePicker),
		new PropertyMetadata(BackupSourceViewMode.Tiles, OnViewModeChanged));

	public static readonly DependencyProperty CanRefreshProperty = DependencyProperty.Register(
		nameof(CanRefresh), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(true));

	/// <summary>
	/// While true, the refresh button raises CancelRequested instead of RefreshRequested.
	/// </summary>
	public static readonly DependencyProperty IsScanningProperty = DependencyProperty.Register(
		nameof(IsScanning), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(false));

	public static readonly DependencyProperty ShowAddButtonProperty = DependencyProperty.Register(
		nameof(ShowAddButton), typeof(bool), typeof(BackupSourcePicker),
		new PropertyMetadata(true, OnActionButtonVisibilityChanged));

	public static readonly DependencyProperty ShowEditButtonProperty = DependencyProperty.Register(
		nameof(ShowEditButton), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(true));

	public static readonly DependencyProperty ShowRemoveButtonProperty = DependencyProperty.Register(
		nameof(ShowRemoveButton), typeof(bool), typeof(BackupSourcePicker),
		new PropertyMetadata(true, OnActionButtonVisibilityChanged));

	public static readonly DependencyProperty ShowScanningStatusProperty = DependencyProperty.Register(
		nameof(ShowScanningStatus), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(true));

	/// <summary>
	/// The change callback re-runs UpdateColumnLayout. The split columns also depend on the items'
	/// cloud counts.
	/// </summary>
	public static readonly DependencyProperty ShowLocationColumnProperty = DependencyProperty.Register(
		nameof(ShowLocationColumn), typeof(bool), typeof(BackupSourcePicker),
		new PropertyMetadata(false, OnShowLocationColumnChanged));

	public static readonly DependencyProperty OneDriveExclusiveHintProperty = DependencyProperty.Register(
		nameof(OneDriveExclusiveHint), typeof(string), typeof(BackupSourcePicker), new PropertyMetadata(string.Empty));

	public static readonly DependencyProperty ShowViewSwitchProperty = DependencyProperty.Register(
		nameof(ShowViewSwitch), typeof(bool), typeof(BackupSourcePicker), new PropertyMetadata(true));

	/// <summary>
	/// These defaults are read from the resource strings when the static fields initialize, so they
	/// use the culture active at that moment.
	/// </summary>
	public static readonly DependencyProperty EmptyStateTitleProperty = DependencyProperty.Register(
		nameof(EmptyStateTitle), typeof(string), typeof(BackupSourcePicker), new PropertyMetadata(Properties.Resources.BackupSource_EmptyTitle));

	public static readonly DependencyProperty EmptyStateTextProperty = DependencyProperty.Register(
		nameof(EmptyStateText), typeof(string), typeof(BackupSourcePicker), new PropertyMetadata(Properties.Resources.BackupSource_EmptyText));

	/// <summary>
	/// Set while UpdateMarkAllCheckBox writes IsChecked, so the resulting Checked/Unchecked
	/// handlers do not mark or unmark every item.
	/// </summary>
	private bool _updatingMarkAll;

	public event EventHandler? AddFolderRequested;
	public event EventHandler? AddFilesRequested;
	public event EventHandler? EditRequested;
	public event EventHandler? RemoveSelectedRequested;
	/// <summary>
	/// Carries the specific source removed from a tile, unlike RemoveSelectedRequested, which
	/// leaves the host to read the grid selection.
	/// </summary>
	public event EventHandler<BackupSourceEventArgs>? RemoveRequested;
	public event EventHandler? RefreshRequested;
	public event EventHandler? CancelRequested;
	public event EventHandler? SelectionChanged;

	public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
	public BackupSourceViewMode ViewMode { get => (BackupSourceViewMode)GetValue(ViewModeProperty); set => SetValue(ViewModeProperty, value); }
	public bool CanRefresh { get => (bool)GetValue(CanRefreshProperty); set => SetValue(CanRefreshProperty, value); }
	public bool IsScanning { get => (bool)GetValue(IsScanningProperty); set => SetValue(IsScanningProperty, value); }
	public bool ShowAddButton { get => (bool)GetValue(ShowAddButtonProperty); set => SetValue(ShowAddButtonProperty, value); }
	public bool ShowEditButton { get => (bool)GetValue(ShowEditButtonProperty); set => SetValue(ShowEditButtonProperty, value); }
	public bool ShowRemoveButton { get => (bool)GetValue(ShowRemoveButtonProperty); set => SetValue(ShowRemoveButtonProperty, value); }
	public bool ShowScanningStatus { get => (bool)GetValue(ShowScanningStatusProperty); set => SetValue(ShowScanningStatusProperty, value); }
	/// <summary> When true and any source has cloud files, replaces Files/Size with separate Local and Cloud columns. </summary>
	public bool ShowLocationColumn { get => (bool)GetValue(ShowLocationColumnProperty); set => SetValue(ShowLocationColumnProperty, value); }
	public string OneDriveExclusiveHint { get => (string)GetValue(OneDriveExclusiveHintProperty); set => SetValue(OneDriveExclusiveHintProperty, value); }
	public bool ShowViewSwitch { get => (bool)GetValue(ShowViewSwitchProperty); set => SetValue(ShowViewSwitchProperty, value); }
	public string EmptyStateTitle { get => (string)GetValue(EmptyStateTitleProperty); set => SetValue(EmptyStateTitleProperty, value); }
	public string EmptyStateText { get => (string)GetValue(EmptyStateTextProperty); set => SetValue(EmptyStateTextProperty, value); }
	/// <summary>
	/// Delegates to the summary panel rather than a dependency property, so it cannot be a binding
	/// target.
	/// </summary>
	public string SelectionHint { get => this.SummaryPanel.HintText; set => this.SummaryPanel.HintText = value; }

	/// <summary>
	/// Reflects the grid's row selection, not the items' Selected flags.
	/// </summary>
	public IBackupSource? SelectedSource => this.DataGrid.SelectedItem as IBackupSource;
	/// <summary>
	/// Builds a new list on each read and drops selected rows that are not IBackupSource.
	/// </summary>
	public IReadOnlyList<IBackupSource> SelectedSources => this.DataGrid.SelectedItems.OfType<IBackupSource>().ToList();

	public BackupSourcePicker()
	{
		InitializeComponent();
		// The popup is closed before the event is forwarded, so the handler runs with the menu
		// already dismissed.
		this.AddSourceMenu.AddFolderRequested += (_, _) => { this.AddSourcePopup.IsOpen = false; AddFolderRequested?.Invoke(this, EventArgs.Empty); };
		this.AddSourceMenu.AddFileRequested += (_, _) => { this.AddSourcePopup.IsOpen = false; AddFilesRequested?.Invoke(this, EventArgs.Empty); };
		// Loaded and Unloaded attach and detach the collection handler as the control enters and
		// leaves the visual tree.
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
	}

	public void Refresh()
	{
		UpdateStats();
		this.TilesView.Refresh();
	}

	public void UpdateStats()
	{
		// A null ItemsSource is treated as an empty list, which shows the empty hint and clears
		// the mark-all box.
		List<IBackupSource> list = ItemsSource?.OfType<IBackupSource>().ToList() ?? new List<IBackupSource>();
		this.SummaryPanel.Update(list); UpdateMarkAllCheckBox(list); UpdateEmptyState(list.Count); UpdateActionButtons(); UpdateColumnLayout();
	}

	private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not BackupSourcePicker s) return;
		if (e.OldValue is INotifyCollectionChanged n) n.CollectionChanged -= s.OnSourceCollectionChanged;
		s.SubscribeToCollection(e.NewValue as INotifyCollectionChanged); s.Refresh();
	}

	/// <summary>
	/// Unloaded detached the collection handler, so a reload has to subscribe again before
	/// refreshing.
	/// </summary>
	private void OnLoaded(object sender, RoutedEventArgs e) { SubscribeToCollection(ItemsSource as INotifyCollectionChanged); UpdateActionButtonVisibility(); Refresh(); }

	// Detach first so repeated loads cannot stack handlers on the same collection.
	private void SubscribeToCollection(INotifyCollectionChanged? collection)
	{
		if (collection == null) return;
		// Removing before adding keeps exactly one handler even when both Loaded and an
		// ItemsSource change subscribe to the same collection.
		collection.CollectionChanged -= OnSourceCollectionChanged; collection.CollectionChanged += OnSourceCollectionChanged;
	}

	/// <summary>
	/// The tiles are redrawn only when switching to Tiles, since they may be stale after changes
	/// made in Details mode.
	/// </summary>
	private static void OnViewModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { if (d is BackupSourcePicker s) { s.UpdateActionButtonVisibility(); if ((BackupSourceViewMode)e.NewValue == BackupSourceViewMode.Tiles) s.TilesView.Refresh(); } }

	private static void OnActionButtonVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { (d as BackupSourcePicker)?.UpdateActionButtonVisibility(); }
	private void UpdateActionButtonVisibility()
	{
		this.AddButton.Visibility = ShowAddButton ? Visibility.Visible : Visibility.Collapsed;
		this.RemoveButton.Visibility = (ViewMode == BackupSourceViewMode.Details && ShowRemoveButton) ? Visibility.Visible : Visibility.Collapsed;
	}

	private static void OnShowLocationColumnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { (d as BackupSourcePicker)?.UpdateColumnLayout(); }
	private void UpdateColumnLayout()
	{
		// FilesColumn is assigned by InitializeComponent, so callbacks that run before that do
		// nothing.
		if (this.FilesColumn == null) return;
		// A null CloudFilesCount counts as 0. Example: with ShowLocationColumn true and counts
		// null, 0 and 3, the 3 turns on the split Local/Cloud columns. With all zero, Files and
		// Size stay merged.
		bool local = ShowLocationColumn && (ItemsSource?.OfType<IBackupSource>().Any(s => s.CloudFilesCount.GetValueOrDefault() > 0) ?? false);
		Visibility mergedVis = local ? Visibility.Collapsed : Visibility.Visible, splitVis = local ? Visibility.Visible : Visibility.Collapsed;
		this.FilesColumn.Visibility = mergedVis; this.SizeColumn.Visibility = mergedVis;
		this.LocalFilesColumn.Visibility = splitVis; this.LocalSizeColumn.Visibility = splitVis;
		this.CloudFilesColumn.Visibility = splitVis; this.CloudSizeColumn.Visibility = splitVis;
	}

	private void OnUnloaded(object sender, RoutedEventArgs e) { if (ItemsSource is INotifyCollectionChanged n) n.CollectionChanged -= OnSourceCollectionChanged; }
	/// <summary>
	/// Dispatcher.Invoke runs Refresh on the UI thread and blocks a background caller until it
	/// finishes, because the collection may change off the UI thread.
	/// </summary>
	private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) { Dispatcher.Invoke(Refresh); }
	private void TilesToggle_Checked(object sender, RoutedEventArgs e) => ViewMode = BackupSourceViewMode.Tiles;
	private void DetailsToggle_Checked(object sender, RoutedEventArgs e) => ViewMode = BackupSourceViewMode.Details;
	private void AddButton_Click(object sender, RoutedEventArgs e) { this.AddSourcePopup.IsOpen = !this.AddSourcePopup.IsOpen; }
	private void EditButton_Click(object sender, RoutedEventArgs e) { EditRequested?.Invoke(this, EventArgs.Empty); }
	private void RemoveButton_Click(object sender, RoutedEventArgs e) { RemoveSelectedRequested?.Invoke(this, EventArgs.Empty); }
	private void RefreshButton_Click(object sender, RoutedEventArgs e) { if (IsScanning) CancelRequested?.Invoke(this, EventArgs.Empty); else RefreshRequested?.Invoke(this, EventArgs.Empty); }
	private void TilesView_RemoveRequested(object? sender, BackupSourceEventArgs e) { RemoveRequested?.Invoke(this, e); }
	private void TilesView_SelectionChanged(object? sender, EventArgs e) => OnSelectionStateChanged();

	// Double-click opens the item for editing (details view).
	private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e) { EditRequested?.Invoke(this, EventArgs.Empty); e.Handled = true; }

	// A left click on a row toggles the selected item.
	private void DataGridRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		if (this.DataGrid.SelectedItem is IBackupSource source)
		{
			// A null Selected counts as unmarked, so null becomes true. The item toggled is the
			// grid's current SelectedItem after the click.
			source.Selected = !(source.Selected ?? false);
			OnSelectionStateChanged();
		}
	}

	private void RowCheckBox_Click(object sender, RoutedEventArgs e) => OnSelectionStateChanged();

	/// <summary>
	/// Row selection only affects button enablement. It does not raise SelectionChanged, which
	/// reports changes to marking.
	/// </summary>
	private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateActionButtons();
	private void MarkAllCheckBox_Checked(object sender, RoutedEventArgs e) => SelectAll(true);
	private void MarkAllCheckBox_Unchecked(object sender, RoutedEventArgs e) => SelectAll(false);

	private void SelectAll(bool value)
	{
		// Skips when the Checked/Unchecked event came from UpdateMarkAllCheckBox rather than from
		// the user.
		if (_updatingMarkAll) return;
		// Sets the flag on every IBackupSource in the source. Non-source elements are ignored.
		foreach (IBackupSource source in ItemsSource?.OfType<IBackupSource>() ?? Enumerable.Empty<IBackupSource>()) source.Selected = value;
		OnSelectionStateChanged();
	}

	private void OnSelectionStateChanged()
	{
		List<IBackupSource> list = ItemsSource?.OfType<IBackupSource>().ToList() ?? new List<IBackupSource>();
		// Unlike UpdateStats, this skips the empty-state, button and column updates, since marking
		// leaves them unchanged.
		this.SummaryPanel.Update(list); UpdateMarkAllCheckBox(list); SelectionChanged?.Invoke(this, EventArgs.Empty);
	}

	private void UpdateMarkAllCheckBox(IReadOnlyList<IBackupSource> sources)
	{
		_updatingMarkAll = true;
		try
		{
			// An empty list shows unchecked rather than indeterminate. The finally block still
			// clears the guard after this return.
			if (sources.Count == 0) { this.MarkAllCheckBox.IsChecked = false; return; }
			bool allSelected = sources.All(s => s.Selected == true);
			bool noneSelected = sources.All(s => s.Selected != true);
			// Example: Selected values true, false and null give neither all nor none, so the box
			// becomes indeterminate (null). Null counts as unmarked.
			this.MarkAllCheckBox.IsChecked = allSelected ? true : (noneSelected ? false : (bool?)null);
		}
		finally { _updatingMarkAll = false; }
	}

	/// <summary>
	/// The grid and the empty hint are mutually exclusive, so exactly one of them is visible.
	/// </summary>
	private void UpdateEmptyState(int count) { this.DataGrid.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed; this.EmptyHint.Visibility = count > 0 ? Visibility.Collapsed : Visibility.Visible; }

	private void UpdateActionButtons()
	{
		List<IBackupSource> selected = this.DataGrid.SelectedItems.OfType<IBackupSource>().ToList();
		this.EditButton.IsEnabled = selected.Count > 0;
		// Edit needs any selected row. Remove needs at least one selected row whose CanRemove is
		// true, so two selected rows with one removable still enable it.
		this.RemoveButton.IsEnabled = selected.Any(s => s.CanRemove);
	}
}
