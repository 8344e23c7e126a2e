/*
 * Fills a DataGrid with one row per excluded entry. InitListView binds the grid to this collection
 * first and then clears and refills it through Init, so the grid picks up every added row through
 * the collection's change notifications. The grid reference is kept in a field after that call.
 */
using System.Collections.ObjectModel;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using System.Windows.Controls;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

public class ExcludedFolderViewModelCollection : ObservableCollection<ExcludedFolderViewModel>
{
    DataGrid DataGrid;

    public void InitListView(DataGrid dataGrid, ExcludedFileObjectCollection excludedFiles)
    {
        DataGrid = dataGrid ?? throw new System.ArgumentNullException(nameof(dataGrid));

        DataGrid.ItemsSource = this;

        Clear();

        Init(excludedFiles);
    }

    private void Init(ExcludedFileObjectCollection excludedFiles)
    {
        // A null source leaves the list empty instead of failing, because Clear has already run.
        if (excludedFiles is not null)
        {
            foreach (string excludedFile in excludedFiles)
            {
                var item = new ExcludedFolderViewModel
                {
                    ExcludedFolder = excludedFile
                };
                Add(item);
            }
        }
    }

}
