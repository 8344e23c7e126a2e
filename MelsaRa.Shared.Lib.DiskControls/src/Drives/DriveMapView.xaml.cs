using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaRa.Shared.Lib.DiskControls.Properties;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.Shared.Lib.DiskControls.Drives;

/// <summary>
///     Map-style drive/partition view: one horizontal bar per drive, with partition blocks drawn
///     proportionally to their size. Takes a flat list of <c>IDriveRow</c> models and reports user
///     selections through <see cref="SelectionChanged" />; the host can select items programmatically
///     via <see cref="SelectItem" />.
/// </summary>
public partial class DriveMapView : UserControl {
    /// <summary>Minimum visual width of a partition block; keeps tiny blocks clickable.</summary>
    private const double MinPartitionWidthPixels = 70;

    private IEnumerable? _items;
    private bool _isSyncingSelection;
    private bool _rebuildScheduled;
    private bool _showEmptyAreas = true;

    /// <summary>When true, the control only offers selection highlighting instead of toggling the models' selected state.</summary>
    public bool IsSelectionOnly { get; set; }

    /// <summary>When true, toggling one item automatically unselects all others.</summary>
    public bool SingleSelectionMode { get; set; }

    /// <summary>
    ///     True (default): every drive shows its full extent, with allocated + unallocated space.
    ///     False: empty regions are hidden, only partitions are shown.
    /// </summary>
    public bool ShowEmptyAreas {
        get => _showEmptyAreas;
        set {
            if (_showEmptyAreas == value) return;
            _showEmptyAreas = value;
            Refresh();
        }
    }

    public event EventHandler<IDriveRow>? SelectionChanged;

    public event EventHandler<IDriveRow>? ItemDoubleClicked;

    public ObservableCollection<DriveMapRow> DiskRows { get; } = [];

    public DriveMapView() {
        InitializeComponent();
    }

    /// <summary>
    ///     Binds a flat list of <see cref="IDriveRow" /> (drives and, optionally, partitions).
    ///     If the list is an <see cref="INotifyCollectionChanged" /> collection, scan results adding
    ///     drives/partitions later are picked up automatically.
    /// </summary>
    public void Init(IEnumerable items) {
        if (_items is INotifyCollectionChanged oldObservable)
            oldObservable.CollectionChanged -= Items_CollectionChanged;

        _items = items;

        if (_items is INotifyCollectionChanged newObservable)
            newObservable.CollectionChanged += Items_CollectionChanged;

        RebuildDiskRows();
    }

    private void Items_CollectionChanged(object? sender,
        NotifyCollectionChangedEventArgs e) {
        // Scan results add drives (and then partitions) one-by-one into bound collections.
        // Coalesce them into a single rebuild at background dispatcher priority, instead of rebuilding
        // the whole row set for every single added item.
        if (_rebuildScheduled) return;
        // Every further change before the queued callback runs is dropped here. That is enough
        // because the rebuild always reads the whole current list again.
        _rebuildScheduled = true;
        Dispatcher.BeginInvoke(() => {
            // The flag is cleared before the rebuild, so a change raised during or after this
            // rebuild schedules exactly one more.
            _rebuildScheduled = false;
            RebuildDiskRows();
        }, DispatcherPriority.Background);
    }

    /// <summary>Rebuilds the map from the bound models - call after their selection state changed.</summary>
    public void Refresh() {
        RebuildDiskRows();
        SyncAllHighlights();
    }

    private void RebuildDiskRows() {
        // Every rebuild replaces all row and block objects, which resets their IsSelected. The
        // highlights are reapplied at the end.
        DiskRows.Clear();
        if (_items == null) return;

        List<IDriveRow> all = _items.OfType<IDriveRow>().ToList();

        // Keys are compared by reference, so two distinct drive models that compare equal by value
        // still keep separate partition lists.
        Dictionary<IDriveRow, List<IDriveRow>> partitionsByDrive =
            new(ReferenceEqualityComparer.Instance);
        foreach (IDriveRow row in all) {
            if (row.IsDrive || row.IsHidden) continue;
            if (!ShowEmptyAreas && row.IsEmptyRegion) continue;

            IDriveRow? parent = row.ParentDrive;
            // A partition without a parent drive is never shown. A partition whose parent is
            // hidden or missing from the list is also dropped, because only visible drives create
            // rows below.
            if (parent == null) continue;

            if (!partitionsByDrive.TryGetValue(parent, out List<IDriveRow>? partitions))
                partitionsByDrive[parent] = partitions = [];
            partitions.Add(row);
        }

        // The index counts only visible drives in list order, so the label numbers shift when a
        // drive is hidden.
        int index = 0;
        foreach (IDriveRow drive in all.Where(row => row.IsDrive && !row.IsHidden)) {
            List<IDriveRow> parts = partitionsByDrive.GetValueOrDefault(drive) ?? [];
            DiskRows.Add(new DriveMapRow(drive, parts, index));
            index++;
        }

        UpdateLegendVisibility();
        SyncAllHighlights();
    }

    /// <summary>
    ///     Legend: only kinds that actually occur are listed.
    /// </summary>
    private void UpdateLegendVisibility() {
        bool hasData = false;
        bool hasEmpty = false;
        bool hasSystem = false;
        foreach (DriveMapRow row in DiskRows)
        foreach (PartitionBlock block in row.Partitions) {
            if (block.IsEmptyRegion) hasEmpty = true;
            else if (block.IsSystemPartition) hasSystem = true;
            else hasData = true;
        }

        LegendPrimary.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;
        LegendUnallocated.Visibility = hasEmpty ? Visibility.Visible : Visibility.Collapsed;
        LegendSystem.Visibility = hasSystem ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    ///     Makes the given drive-or-partition the selected one (selection-only mode).
    ///     In single-selection mode it additionally unselects everything else.
    ///     Re-entrancy guarded, so it is safe to call from the host's own selection handler.
    /// </summary>
    public void SelectItem(IDriveRow? item) {
        // A call made while a click handler or another SelectItem is running is ignored. This
        // keeps the host's SelectionChanged handler from looping back in.
        if (_isSyncingSelection) return;
        _isSyncingSelection = true;
        try {
            if (IsSelectionOnly && item != null) {
                foreach (DriveMapRow row in DiskRows) {
                    row.IsSelected = ReferenceEquals(row.Drive, item);
                    foreach (PartitionBlock partition in row.Partitions)
                        partition.IsSelected = ReferenceEquals(partition.Partition, item);
                }
            } else if (SingleSelectionMode && item != null) {
                foreach (DriveMapRow row in DiskRows) {
                    // Selecting a drive also highlights all of its blocks. Selecting a partition
                    // highlights only that block, and no drive.
                    if (ReferenceEquals(row.Drive, item)) {
                        row.IsSelected = true;
                        foreach (PartitionBlock partition in row.Partitions) partition.IsSelected = true;
                    } else {
                        row.IsSelected = false;
                        foreach (PartitionBlock partition in row.Partitions)
                            partition.IsSelected = ReferenceEquals(partition.Partition, item);
                    }
                }
            } else {
                // A null item, or a call outside both modes, only mirrors the models' Selected
                // flags again.
                SyncAllHighlights();
            }
        } finally {
            _isSyncingSelection = false;
        }
    }

    /// <summary>
    ///     Highlight-only: reflects the current <c>Selected</c> flags of all underlying models
    ///     without signalling <see cref="SelectionChanged" />.
    /// </summary>
    public void SyncHighlights() {
        if (IsSelectionOnly || _isSyncingSelection) return;
        SyncAllHighlights();
    }

    private void SyncAllHighlights() {
        // In selection-only mode the highlights belong to the control and not to the models, so
        // syncing would overwrite the user's pick.
        if (IsSelectionOnly) return;

        foreach (DriveMapRow row in DiskRows) {
            // A null Selected counts as unselected.
            bool driveHighlight = row.Drive.Selected ?? false;
            row.IsSelected = driveHighlight;

            // In 'SingleSelection'-Mode blocks highlight with their parent drive.
            foreach (PartitionBlock partition in row.Partitions)
                partition.IsSelected = (SingleSelectionMode && driveHighlight) ||
                                       (partition.Partition.Selected ?? false);
        }
    }

    // ------------------------------------------------------------------
    // Click handling: drive label (toggles the whole drive) and
    // partition blocks (toggle only that one) - in 'IsSelectionOnly'-mode both only highlight.
    // Double-click is handed to the host via ItemDoubleClicked.
    // ------------------------------------------------------------------

    private void DriveHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (sender is not FrameworkElement element ||
            element.DataContext is not DriveMapRow row) return;

        // Double-click: hand over to the host.
        if (e.ClickCount == 2) {
            ItemDoubleClicked?.Invoke(this, row.Drive);
            e.Handled = true;
            return;
        }

        // The double-click check comes before this guard, so double-clicks are reported even while
        // a sync is running.
        if (_isSyncingSelection) return;
        _isSyncingSelection = true;
        try {
            if (IsSelectionOnly) {
                foreach (DriveMapRow other in DiskRows) {
                    other.IsSelected = ReferenceEquals(other, row);
                    foreach (PartitionBlock partition in other.Partitions) partition.IsSelected = false;
                }
            } else {
                // Returning inside the try still runs the finally, which clears the guard. No
                // SelectionChanged is raised for a drive that cannot be selected.
                if (!row.Drive.IsSelectable || !row.Drive.HasCheckBox) return;

                if (SingleSelectionMode) {
                    foreach (DriveMapRow other in DiskRows) {
                        bool highlight = ReferenceEquals(other, row);
                        // Single mode writes the models directly. The chosen drive becomes true,
                        // every other drive false, and all partition models are cleared. Blocks of
                        // the chosen drive are highlighted only as a visual.
                        other.Drive.Selected = highlight;
                        other.IsSelected = highlight;
                        foreach (PartitionBlock partition in other.Partitions) {
                            partition.Partition.Selected = false;
                            partition.IsSelected = highlight;
                        }
                    }
                } else {
                    row.Drive.Selected = !(row.Drive.Selected ?? false);
                    SyncAllHighlights();
                }
            }

            // This fires after the models and highlights are updated, and the guard is still set.
            // Because of that, a SelectItem call from the handler is ignored.
            SelectionChanged?.Invoke(this, row.Drive);
        } finally {
            _isSyncingSelection = false;
        }
    }

    private void PartitionBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (sender is not FrameworkElement element ||
            element.DataContext is not PartitionBlock partition) return;

        // Double-click: hand over to the host.
        if (e.ClickCount == 2) {
            ItemDoubleClicked?.Invoke(this, partition.Partition);
            e.Handled = true;
            return;
        }

        if (_isSyncingSelection) return;
        _isSyncingSelection = true;
        try {
            if (IsSelectionOnly) {
                foreach (DriveMapRow row in DiskRows) {
                    row.IsSelected = false;
                    foreach (PartitionBlock other in row.Partitions)
                        other.IsSelected = ReferenceEquals(other, partition);
                }
            } else {
                if (!partition.Partition.IsSelectable || !partition.Partition.HasCheckBox) return;

                if (SingleSelectionMode) {
                    foreach (DriveMapRow row in DiskRows) {
                        // Selecting a partition in single mode clears every drive model, so a
                        // drive and a partition are never selected together.
                        row.Drive.Selected = false;
                        foreach (PartitionBlock other in row.Partitions)
                            other.Partition.Selected = ReferenceEquals(other, partition);
                    }

                    SyncAllHighlights();
                } else {
                    partition.Partition.Selected = !(partition.Partition.Selected ?? false);
                    SyncAllHighlights();
                }
            }

            SelectionChanged?.Invoke(this, partition.Partition);
        } finally {
            _isSyncingSelection = false;
        }
    }

    // ------------------------------------------------------------------
    // Blocks are sized proportionally (PartitionBlock.ProportionalWidth)
    // ------------------------------------------------------------------

    private void PartitionsItemsControl_Loaded(object sender, RoutedEventArgs e) {
        if (sender is not ItemsControl itemsControl) return;
        // A block list can be loaded more than once, for example after container reuse, and each
        // load adds this handler again. Each extra subscription repeats the width update, which
        // does the same work every time.
        itemsControl.SizeChanged += PartitionsItemsControl_SizeChanged;
        UpdatePartitionWidths(itemsControl);
    }

    private void PartitionsItemsControl_SizeChanged(object sender, SizeChangedEventArgs e) {
        if (sender is ItemsControl itemsControl) UpdatePartitionWidths(itemsControl);
    }

    private static void UpdatePartitionWidths(ItemsControl itemsControl) {
        // The list is skipped until it has been laid out, because the widths need a real size.
        if (itemsControl.ActualWidth <= 0) return;
        if (itemsControl.ItemsSource is not IEnumerable<PartitionBlock> source) return;

        List<PartitionBlock> partitions = source.ToList();
        if (partitions.Count == 0) return;

        // The items are placed in columns of the items panel grid (column i = item i).
        Grid? itemsGrid = FindVisualChild<Grid>(itemsControl);
        // The grid is the items panel. It does not exist until the template has been applied.
        if (itemsGrid == null) return;

        // Columns are rebuilt from scratch so that their count always matches the current blocks.
        itemsGrid.ColumnDefinitions.Clear();

        double total = partitions.Sum(p => p.ProportionalWidth);
        for (int i = 0; i < partitions.Count; i++) {
            // Star weights are percentages of the summed widths, not of the drive size, because
            // every block is raised to at least 0.08 first. Example: parts 0.90 and 0.01 become
            // 0.90 and 0.08, total 0.98, giving weights of about 91.8 and 8.2.
            double widthPercent = partitions[i].ProportionalWidth / total * 100;

            // Star columns scale relatively, so tiny blocks would collapse against each other;
            // the minimum keeps every block clickable.
            itemsGrid.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(widthPercent, GridUnitType.Star),
                MinWidth = MinPartitionWidthPixels
            });

            // A container that has not been generated yet keeps column 0. It is placed on the next
            // size change.
            if (itemsControl.ItemContainerGenerator
                    .ContainerFromIndex(i) is ContentPresenter container)
                Grid.SetColumn(container, i);
        }
    }

    private static T? FindVisualChild<T>(DependencyObject parent)
        where T : DependencyObject {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++) {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            // This is a depth-first search that returns the first Grid found, so the items panel
            // has to be the first Grid under the control.
            if (child is T typed) return typed;

            T? found = FindVisualChild<T>(child);
            if (found != null) return found;
        }

        return null;
    }
}

/// <summary>One drive bar and its partition blocks.</summary>
public sealed class DriveMapRow : INotifyPropertyChanged {
    private bool _isSelected;

    public DriveMapRow(IDriveRow drive, List<IDriveRow> partitions, int sequentialIndex) {
        Drive = drive;
        // The index is zero-based, so the first visible drive is formatted with 0.
        DiskLabel = string.Format(Resources.DriveSelection_DriveLabel, sequentialIndex);
        DriveName = drive.DriveModel;
        PartitionStyle = drive.PartitionStyleText;

        TotalSize = Converter.ConvertBytes(drive.Size, 2, true) ?? string.Empty;

        Partitions = new ObservableCollection<PartitionBlock>(
            partitions.Select(p => new PartitionBlock(p, drive.Size)));
    }

    public IDriveRow Drive { get; }

    public string DiskLabel { get; }
    public string DriveName { get; }
    public string PartitionStyle { get; }
    public string TotalSize { get; }

    public ObservableCollection<PartitionBlock> Partitions { get; }

    public bool IsSelected {
        get => _isSelected;
        set {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>A single partition block inside a <see cref="DriveMapRow" />, sized proportionally to its size.</summary>
public sealed class PartitionBlock : INotifyPropertyChanged {
    private const double MinProportionalWidth = 0.08;
    private bool _isSelected;

    public PartitionBlock(IDriveRow partition, ulong driveSize) {
        Partition = partition;

        // Every block gets at least a minimum share so that even very small partitions
        // are still recognizable/clickable.
        double fraction = driveSize > 0
            ? (double)partition.Size / driveSize
            : 0;
        // The floor of 0.08 means the blocks of one drive can add up to more than 1. The grid only
        // uses the values relative to each other, so the bar still fits its width. Example: a 1 GB
        // partition on a 1000 GB drive has a fraction of 0.001 and is drawn with 0.08.
        ProportionalWidth = Math.Max(fraction, MinProportionalWidth);

        Label = partition.DisplayName;
        SizeText = Converter.ConvertBytes(partition.Size, 2, true) ?? string.Empty;
        FileSystemText = partition.FileSystem;

        // Snapshot of the model's flags at construction time.
        IsEmptyRegion = partition.IsEmptyRegion;
        IsSystemPartition = partition.IsSystem;
        InfoTag = partition.InfoTag ?? string.Empty;
        TooltipText = string.IsNullOrEmpty(InfoTag)
            ? $"{Label}\n{SizeText}\n{FileSystemText}"
            : $"{Label}\n{SizeText}\n{FileSystemText}\n{InfoTag}";
    }

    public IDriveRow Partition { get; }

    public double ProportionalWidth { get; }

    public string Label { get; }
    public string SizeText { get; }
    public string FileSystemText { get; }
    public bool IsEmptyRegion { get; }
    public bool IsSystemPartition { get; }
    public string InfoTag { get; }
    public string TooltipText { get; }

    public bool IsSelected {
        get => _isSelected;
        set {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
