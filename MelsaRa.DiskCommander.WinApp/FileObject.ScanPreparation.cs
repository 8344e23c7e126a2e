/*
 * Starts the scan of one folder tree. For a non-virtual root volume it stamps the creation time
 * with the current local time, then logs, marks the object running, tries to prepare an MFT index
 * on the thread pool, resets incremental statistics and runs the folder scan, in that order.
 * FolderData groups the per-folder totals and scan progress. Any exception in these steps is
 * logged and swallowed, so the returned task completes normally.
 */
using CCSWE.Collections.ObjectModel;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.DiskCommander.WinApp.Logic.Scan;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace MelsaRa.DiskCommander.WinApp
{
	internal sealed class FolderData
	{
		/// <summary>
		/// Each total starts at the NotComputed sentinel so a folder not yet scanned can be told
		/// apart from one whose total is zero.
		/// </summary>
		public long FileCount = FileObject.NotComputed;
		public long FolderCount = FileObject.NotComputed;
		public long FolderSize = FileObject.NotComputed;
		public long FolderSizeOnDisk = FileObject.NotComputed;
		public int ScanCurrentFolderCount;
		public double ScanProgressValue;
		public FileObjectCollection? SubFolders;
		public FileObjectCollection? ChildrenWithoutSubRoots;
	}

	/// <summary>Filesystem object representation used in UI tree.</summary>
	public partial class FileObject : ObservableObject
	{
		public enum AnalysisType
		{
			LargestFiles,
			LargestFolders,
			FileTypes,
			FileCategories,
			Duplicates,
			UsedSpace,
			FileAges,
			FilteredFiles
		}

		public delegate bool IsMatch(FileObject fileObject);

		private async Task ScanOneFolderPreparation()
		{
			try
			{
				if (AbstractRootVolume != null)
				{
					if (!AbstractRootVolume.IsVirtual)
					{
						AbstractRootVolume.DateCreated = DateTime.Now;
					}
				}
				Internals.Log?.Info("Start scan of drive {0}", AbstractRootVolume?.Name);
				SetRunning();

				// Try to initialize MFT index if useful.
				await Task.Run(() => MftScanIntegration.TryPrepareIndex(this, LocalScanTracker)).ConfigureAwait(false);

				InitializeIncrementalStatistics();
				await ScanOneFolder().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Internals.Log?.Error("ScanOneFolderPreparation", ex);
			}
		}

	}
}
