/*
 * Shows the largest files of the FileObject set as DataContext in a sortable data grid, taking the
 * list from that object's LargestFilesStats. A change to that property reaches
 * OnFileObjectPropertyChanged, which queues UpdateDataContext on the dispatcher when the control
 * is visible for update; UpdateDataContext then hands the list and sort settings to SetItemSource.
 * In Compact mode the list is cut to the ten items with the most SizeOnDisk and most columns are
 * hidden. Rows pass only if CheckFilterCurrentFolderOnly is set, and right-clicks go to the main
 * content's context-menu handler.
 */
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.DiskStat.WinApp.Main.Content;
using MelsaRa.DiskStat.WinApp.UI.Controls;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Logic.ScrExport;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls;

public partial class LargestFilesControl : BaseFilesControl
{
    #region Dependency Property: Compact
    /// <summary>
    /// Defaults to false; every change runs UpdateCompact to re-apply the column layout.
    /// </summary>
    public static readonly DependencyProperty CompactProperty = DependencyProperty.Register("Compact", typeof(bool), typeof(LargestFilesControl), new FrameworkPropertyMetadata(false, OnCompactChanged));
    private static void OnCompactChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        (target as LargestFilesControl)?.UpdateCompact();
    }
    public bool Compact
    {
        get => (bool)GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }
    /// <summary>
    /// Compact mode casts the input to FileObjectCollection, so the input must be one, and keeps
    /// the ten largest by SizeOnDisk: 25 files give the top 10, while 4 files give all 4.
    /// </summary>
    protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
    {
        if (!Compact)
        {
            return fileObjectCollection;
        }

        IEnumerable r = new FileObjectCollection(((FileObjectCollection)fileObjectCollection).OrderByDescending(p => p.SizeOnDisk).Take(10));
        return r;
    }
    #endregion

    public LargestFilesControl()
	{
		InitializeComponent();

        // Points the base class's grid and mark-all fields at this control's own elements, so
        // shared base logic works on this grid.
        SortKeepingDataGrid = DataGrid;
        SortKeepingDataGrid.FilterItemCallback = FilterItem;
        MarkAllCheckBox = DataGrid_MarkAllCheckBox;
	}

    private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        MainWindow.Instance?.DiskStatContent.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid, ContextMenuType.DataGridRow_FilteredFiles, sender, e);
    }

    protected void UpdateCompact()
    {
        if (Compact && SortKeepingDataGrid != null)
        {
            // Column 0 takes all free width, column 1 and every column from index 3 on are
            // collapsed, leaving columns 0 and 2 visible.
            SortKeepingDataGrid.Columns[0].Width = new DataGridLength(1, DataGridLengthUnitType.Star);

            SortKeepingDataGrid.Columns[1].Visibility = Visibility.Collapsed; // folder icon
            for (int i = 3; i < SortKeepingDataGrid.Columns.Count; i++)
            {
                SortKeepingDataGrid.Columns[i].Visibility = Visibility.Collapsed;
            }
        }
    }

    public override void UpdateDataContext()
    {
        // A null or non-FileObject DataContext empties the grid but keeps the same sort settings.
        if (DataContext == null || DataContext is not FileObject)
        {
            SetItemSource(null, 2, ListSortDirection.Descending, 3, ListSortDirection.Ascending);
            UpdateMarkAllCheckBox();
            return;
        }

        // Passes column 2 descending and column 3 ascending as the sort settings.
        SetItemSource(((FileObject)DataContext).LargestFilesStats, 2, ListSortDirection.Descending, 3, ListSortDirection.Ascending);
        UpdateMarkAllCheckBox();
    }

    public override void UpdateMarkAllCheckBox()
    {
        UpdateDataGridMarkAllHeaders();
    }

    protected bool FilterItem(object e)
    {
        // Items that are not FileObject are always filtered out.
        return e is FileObject fo && fo.CheckFilterCurrentFolderOnly;
    }

    protected override void OnFileObjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        base.OnFileObjectPropertyChanged(sender, e);

        if (e.PropertyName == nameof(FileObject.LargestFilesStats))
        {
            // A hidden control skips the refresh.
            if (!IsControlVisibleForUpdate())
            {
                return;
            }

            // Background priority runs the rebuild on the UI thread after higher-priority
            // dispatcher work.
            Dispatcher.BeginInvoke(new Action(UpdateDataContext), DispatcherPriority.Background);
        }
    }

    protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
    {
        // Clears when the new folder has no largest-files stats yet.
        return (newFileObject.HasLargestFilesStats == false);
    }
}
