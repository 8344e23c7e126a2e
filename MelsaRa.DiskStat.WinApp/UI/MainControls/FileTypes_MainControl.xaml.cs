/*
 * Lists the FileTypeStats of the folder in DataContext in a sortable grid, with a check box on
 * each row and one in the header for marking file types. The constructor passes the grid and
 * header check box to the base class properties. Every marking handler runs under a wait cursor.
 * It sets Marked on each affected FileObjectType and calls MarkAll with the folder. It then
 * refreshes the status bar and the mark-all headers through the main window. Rebinding happens
 * through UpdateDataContext, either directly or queued by property-change notifications.
 */
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.DiskStat.WinApp.Main.Content;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
	public partial class FileTypesControl
	{
		/// <summary>
		/// Returns the input collection unchanged, with no filtering or wrapping.
		/// </summary>
		protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
		{
			return fileObjectCollection;
		}

		public FileTypesControl()
		{
			InitializeComponent();

			// Assign data grid properties to the base properties
			SortKeepingDataGrid = DataGrid;
			MarkAllCheckBox = DataGrid_MarkAllCheckBox;
		}

		private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			// The context menu is built by the main content as the FileTypeStats row menu type. If
			// no main window instance exists, nothing happens.
			MainWindow.Instance?.DiskStatContent.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid, ContextMenuType.DataGridRow_FileTypeStats, sender, e);
		}

		private void DiskStatFileTypeStats_MarkedHeader_Checked(object sender, RoutedEventArgs e)
		{
			FileObject folder = DataContext as FileObject;

			// If DataContext is not a FileObject or the folder has no type stats, the header click
			// changes nothing.
			if (folder?.FileTypeStats != null)
			{
				using (new WaitCursor())
				{
					foreach (FileObjectType item in folder.FileTypeStats)
					{
						item.Marked = true;
						// Both the type's own flag and MarkAll over the folder are set, so the row
						// and the files behind it stay in step.
						item.MarkAll(folder, true);
					}

					// The refresh runs once after the loop rather than once per type.
					MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
				}
			}
		}

		private void DiskStatFileTypeStats_MarkedHeader_Unchecked(object sender, RoutedEventArgs e)
		{
			FileObject folder = DataContext as FileObject;

			if (folder?.FileTypeStats != null)
			{
				using (new WaitCursor())
				{
					foreach (FileObjectType item in folder.FileTypeStats)
					{
						item.Marked = false;
						item.MarkAll(folder, false);
					}

					MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
				}
			}
		}

		private void DiskStatFileTypeStats_Marked_Checked(object sender, RoutedEventArgs e)
		{
			// The row's check box carries the FileObjectType as its DataContext. Any other sender
			// is ignored.
			FileObjectType fileObjectType = (sender as FrameworkElement)?.DataContext as FileObjectType;

			if (fileObjectType != null)
			{
				using (new WaitCursor())
				{
					fileObjectType.Marked = true;
					// The control's own DataContext, the folder, is passed as the scope for
					// marking.
					fileObjectType.MarkAll(DataContext as FileObject, true);
					MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
				}
			}
		}

		private void DiskStatFileTypeStats_Marked_Unchecked(object sender, RoutedEventArgs e)
		{
			FileObjectType fileObjectType = (sender as FrameworkElement)?.DataContext as FileObjectType;

			if (fileObjectType != null)
			{
				using (new WaitCursor())
				{
					fileObjectType.Marked = false;
					fileObjectType.MarkAll(DataContext as FileObject, false);
					MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
				}
			}
		}

		#region UpdateData

		public override void UpdateDataContext()
		{
			if (DataContext == null || !(DataContext is FileObject))
			{
				// Without a FileObject the grid is unbound and the header box is reset. The same
				// sort, column 3 descending, is kept as in the bound case.
				SetItemSource(null, 3, ListSortDirection.Descending);
				UpdateMarkAllCheckBox();
				return;
			}

			SetItemSource((DataContext as FileObject).FileTypeStats, 3, ListSortDirection.Descending);
		}

		public override void UpdateMarkAllCheckBox()
		{
			// With one or more rows, the header box shows whether all rows are checked. With no
			// rows, for example a folder with no file types, it is unchecked.
			if (DataGrid?.Items != null && DataGrid.Items.Count > 0)
			{
				DataGrid_MarkAllCheckBox.IsChecked = AreAllFileObjectTypeItemsChecked(DataGrid.Items);
			}
			else
			{
				DataGrid_MarkAllCheckBox.IsChecked = false;
			}
		}

		protected override void OnFileObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnFileObjectPropertyChanged(sender, e);

			if (e.PropertyName == nameof(FileObject.FileTypeStats))
			{
				if (!IsControlVisibleForUpdate())
				{
					return;
				}
				
				// Run on UI thread to avoid cross-thread access exception
				Dispatcher.BeginInvoke(new Action(UpdateDataContext), DispatcherPriority.Background);
			}
		}

		protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
		{
			// The grid is cleared when the new folder has no type stats to show.
			return !newFileObject.HasFileTypeStats;
		}

		#endregion
	}
}
