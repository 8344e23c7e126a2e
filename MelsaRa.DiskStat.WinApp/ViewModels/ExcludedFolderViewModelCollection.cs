/*
 * Fills a DataGrid with one row per excluded folder path. InitListView binds this collection as
 * the grid's items source, then clears and refills it from the excluded-file list;
 * ExcludedFolderViewModel wraps a single path.
 */
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.ViewModels
{
    public class ExcludedFolderViewModelCollection : ObservableCollection<ExcludedFolderViewModel>
    {
        private DataGrid? DataGrid;

        public void InitListView(DataGrid dataGrid, ExcludedFileObjectCollection excludedFiles)
        {
            // A null grid throws before anything is bound or cleared.
            DataGrid = dataGrid ?? throw new ArgumentNullException("dataGrid");
            DataGrid.ItemsSource = this;
            Clear();
            Init(excludedFiles);
        }

        private void Init(ExcludedFileObjectCollection excludedFiles)
        {
            if (excludedFiles != null)
            {
                // The cast needs the excluded collection to convert to List<String>; a null
                // collection leaves the list empty.
                foreach (String excludedFile in (List<String>)excludedFiles)
                {
                    ExcludedFolderViewModel item = new ExcludedFolderViewModel { ExcludedFolder = excludedFile };
                    Add(item);
                }
            }
        }
    }

    public class ExcludedFolderViewModel : ObservableObject
    {
        public String ExcludedFolder { get; set; } = String.Empty;

        public String Path => ExcludedFolder;
    }
}
