/*
 * Lists every marked file object from the global FileObject.MarkedFileObjects in a grid with
 * in-place rename, and hosts buttons that act on that marking. Mark and unmark buttons set Marked
 * on the selected folder, or on the root for global unselect, inside a dispatcher call and then
 * ask the main window to refresh the status bar and mark-all headers. Copy, move, delete and
 * export buttons pass the work to FileOperations, the main content's delete menu handler and
 * ScrExport. The path buttons join the marked paths one per line and send them to the clipboard or
 * Notepad.
 */
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Logic.ScrExport;
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.DiskStat.WinApp.Main.Content;
using MelsaRa.DiskStat.WinApp.UI.Controls;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls;

public partial class MarkedListControl : BaseFilesControl
{
    /// <summary>
    /// Returns the input as is; there is no compact trimming here.
    /// </summary>
    protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
    {
        return fileObjectCollection; // No sorting required
    }

    public MarkedListControl()
    {
        InitializeComponent();

        // No row filter callback is assigned, unlike the largest files and folders lists.
        SortKeepingDataGrid = DataGrid;
        MarkAllCheckBox = DataGrid_MarkAllCheckBox;
        InitializeInplaceRenameSupport();
    }

    private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        MainWindow.Instance?.DiskStatContent.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid, ContextMenuType.DataGridRow_FilteredFiles, sender, e);
    }

    public override void UpdateDataContext()
    {
        // Ignores DataContext and always shows the global marked list, with column 0 ascending and
        // -1 as the second column index.
        SetItemSource(FileObject.MarkedFileObjects, 0, ListSortDirection.Ascending, -1, ListSortDirection.Ascending);

        // Tells the progress control whether the marked count is zero or below.
        ScanProgressControl.UpdateVisibility(FileObject.MarkedCount <= 0);
    }

    /// <summary>
    /// Null when there is no main window instance, so handlers check SelectedFolder through it.
    /// </summary>
    private Content? DiskStatContent => MainWindow.Instance?.DiskStatContent;

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        ScrExport.ExportMarkedFiles();
    }

    private void MarkAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected folder nothing is marked and no refresh is requested.
        Dispatcher.BeginInvoke(() =>
        {
            if (DiskStatContent?.SelectedFolder != null)
            {
                DiskStatContent.SelectedFolder.Marked = true;
                MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
            }
        });
    }

    private void UnMarkAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Same as marking, but sets Marked to false on the selected folder.
        Dispatcher.BeginInvoke(() =>
        {
            if (DiskStatContent?.SelectedFolder != null)
            {
                DiskStatContent.SelectedFolder.Marked = false;
                MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
            }
        });
    }

    private void BatchCopyButton_Click(object sender, RoutedEventArgs e)
    {
        // The selected folder is passed even when null.
        FileOperations.CopyMarked(DiskStatContent?.SelectedFolder);
    }

    private void BatchMoveButton_Click(object sender, RoutedEventArgs e)
    {
        FileOperations.MoveMarked(DiskStatContent?.SelectedFolder);
    }

    private void BatchDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance?.DiskStatContent?.Menu_BatchProcessing_Delete_OnClick(sender, e);
    }

    private async void CopyPathsToClipboardButton_Click(object sender, RoutedEventArgs e)
    {
        // Paths are joined with Environment.NewLine, giving one path per line; async void is used
        // because this is an event handler.
        await MelsaRa.Shared.Lib.UI.Support.ClipboardEx.CopyTo(
            string.Join(Environment.NewLine, FileObjectCollection.GetPathsOfMarkedFiles(false)), true);
    }

    private void CopyPathsToNotepadButton_Click(object sender, RoutedEventArgs e)
    {
        MelsaRa.Shared.Lib.UI.Support.ClipboardEx.SendTextToNotepad(
            string.Join(Environment.NewLine, FileObjectCollection.GetPathsOfMarkedFiles(false)), true);
    }

    private void UnselectGloballyButton_Click(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Unmarks from the root; the refresh below runs even when Root is null.
            if (FileObject.Root != null)
            {
                FileObject.Root.Marked = false;
            }
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
        });
    }
    protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
    {
        // Clears the view when the new object reports no marked files.
        return newFileObject.HasMarkedFiles == false;
    }
}
