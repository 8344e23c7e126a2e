/*
 * Shows the file-type usage view for the FileObject held in DataContext and refreshes it by
 * calling the inner FileTypeUsageControl. A refresh happens only when DataContext is a FileObject
 * and the control reports it is visible for update. Changes to the file object's category or type
 * statistics queue a refresh at background priority.
 */
using MelsaRa.DiskCommander.LibEngine;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
	public partial class FileTypeUsageMainControl
	{
		public FileTypeUsageMainControl()
		{
			InitializeComponent();
		}

		public override void UpdateDataContext()
		{
			UpdateData();
		}

		public void UpdateData()
		{
			if (!(DataContext is FileObject))
			{
				return;
			}
			
			if (!IsControlVisibleForUpdate())
			{
				return;
			}
			
			FileTypeUsageControl.UpdateData();
		}

		protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
		{
			// Visual data is cleared only when the new file object has no category stats yet.
			return !newFileObject.HasFileCategoryStats;
		}

		protected override void ClearVisualData()
		{
			// Clearing refreshes the inner control instead of emptying it directly.
			FileTypeUsageControl.UpdateData();
		}

		protected override void OnFileObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnFileObjectPropertyChanged(sender, e);

			if (e.PropertyName == nameof(FileObject.FileCategoryStats) || e.PropertyName == nameof(FileObject.FileTypeStats))
			{
				if (!IsControlVisibleForUpdate())
				{
					return;
				}

				// Run on UI thread to avoid cross-thread access exception
				Dispatcher.BeginInvoke(new Action(UpdateDataContext), DispatcherPriority.Background);
			}
		}
	}
}
