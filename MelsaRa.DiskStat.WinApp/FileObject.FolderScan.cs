using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Configuration;
using MelsaRa.DiskStat.WinApp.Logic.Statistics;
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelsaRa.DiskStat.WinApp
{
	public partial class FileObject : ObservableObject
	{
		public delegate bool IsMatch(FileObject fileObject);

		public enum AnalysisType
		{
			LargestFiles,
			LargestFolders,
			FileTypes,
			FileCategories,
			Duplicates,
			UsedSpace,
			FilteredFiles
		}

		/// <summary>
		/// Totals this folder's direct files, then scans its subfolders one at a time. On
		/// cancellation it tells the parent with isCancelled true and stops.
		/// </summary>
		private async Task ScanChildrenOfThisFolder()
		{
			try
			{
				int yieldCounter;
				if (Children != null)
				{
					yieldCounter = 0;
					IncrementalStatsTracker tracker = GetIncrementalTracker();
					bool hasFilter = Filter?.HasData ?? false;
					// Only plain files count. Online-only cloud placeholders are skipped only
					// while cloud folders are excluded in settings.
					foreach (FileObject child in Children.Where((FileObject p) => p.IsFile && !p.IsReparsePoint && (!SharedConfig.UserSettings.CloudFolders.IsExcluded || !p.IsAvailableOnlineOnly)))
					{
						if (IsScanCancelled)
						{
							ScanReport(ScanProgressState.StateType.InProgress);
							NotifyParentOfFinishedScan(isCancelled: true);
							return;
						}
						// A direct file counts toward both the full totals and the
						// without-subfolders totals.
						FolderSizeOnDisk += child.SizeOnDisk;
						FolderSize += child.Size;
						FolderSizeOnDiskWithoutSubfolders += child.SizeOnDisk;
						FolderSizeWithoutSubfolders += child.Size;
						FileCount++;
						tracker?.AddFile(child);
						if (tracker != null && hasFilter && IsFilePatternMatch(child))
						{
							tracker.AddFilteredItem(child);
						}
						// Gives up the thread every N files on long lists. With an interval of
						// 500, the 500th, 1000th, and so on, file yields.
						if (ResponsivenessConfig.IsThrottlingEnabled && ++yieldCounter % ResponsivenessConfig.GetFileYieldInterval() == 0)
						{
							await Task.Yield();
						}
					}
					if (tracker != null)
					{
						RequestIncrementalStatisticsUpdate();
					}
				}
				ScanCurrentFolderCount = SubFolders?.Count ?? 0;
				// A folder without subfolders reports finished here and returns before
				// RaisePropertiesChangedAfterAnalysis.
				if (ScanCurrentFolderCount == 0)
				{
					NotifyParentOfFinishedScan(isCancelled: false);
					return;
				}
				if (SubFolders != null)
				{
					yieldCounter = 0;
					foreach (FileObject folder in SubFolders)
					{
						if (IsScanCancelled)
						{
							NotifyParentOfFinishedScan(isCancelled: true);
							return;
						}
						FolderCount++;
						// Each subfolder scan is awaited, or blocked on, before the next one
						// starts, so subfolders never run side by side from this loop.
						Task scanTask = Task.Run(() => folder.ScanOneFolder());
						if (ScanProgressState.RunScanAsync)
						{
							await scanTask.ConfigureAwait(continueOnCapturedContext: false);
						}
						else
						{
							// Blocks the calling thread until the subfolder and its whole subtree
							// finish.
							scanTask.Wait();
						}
						if (ResponsivenessConfig.IsThrottlingEnabled && ++yieldCounter % ResponsivenessConfig.GetFolderYieldInterval() == 0)
						{
							await Task.Yield();
						}
					}
				}
				RaisePropertiesChangedAfterAnalysis();
			}
			catch (Exception ex)
			{
				Log?.Error("ScanChildrenOfThisFolder", ex);
			}
		}

		// RaiseAnalysisChanged is an older notification path that nothing calls; the result stacks,
		// sort order manager and group results it refreshes stand nowhere, so it stays out of the
		// build. The pages follow the property changes of the statistics instead.
#if false
		/// <summary>
		/// async void, and every exception is swallowed. The view refresh runs on the thread pool,
		/// and the window content update runs only after it completes.
		/// </summary>
		public async void RaiseAnalysisChanged(AnalysisType analysisStats)
		{
			try
			{
				await Task.Run(delegate
				{
					ShowLostTrackSummaryInFileDetailsHeader();
					GroupResult groupResult = null;
					switch (analysisStats)
					{
						case AnalysisType.LargestFiles:
						// Filtered results share the largest-files refresh.
						case AnalysisType.FilteredFiles:
							Stacks.LargestFiles.RaiseLargestFilesChanged();
							break;
						case AnalysisType.LargestFolders:
							groupResult = Stacks.LargestFolders.LargestGroupResult;
							Stacks.LargestFolders.RaiseLargestFactorsChanged();
							break;
						case AnalysisType.FileTypes:
							groupResult = Stacks.FileTypes.LargestGroupResult;
							Stacks.FileTypes.RaiseLargestFactorsChanged();
							// File types also re-raise ProgressValue on every item of
							// AnalysisStats.
							foreach (FileObject analysisStat in Stacks.AnalysisStats)
							{
								analysisStat.RaisePropertyChanged("ProgressValue");
							}
							break;
						case AnalysisType.FileCategories:
							groupResult = Stacks.FileCategories.LargestGroupResult;
							Stacks.FileCategories.RaiseLargestFactorsChanged();
							break;
						case AnalysisType.Duplicates:
							MainWindow.Instance?.OnDuplicateFilesFinished(canceled: false);
							SortOrderManager.DuplicatesOdControl.SetUnordered();
							DuplicateFilesFolder?.LoadData(this);
							break;
						case AnalysisType.UsedSpace:
							UsedSpaceFilesFolder?.LoadData(this);
							UsedSpaceFilesFolder?.ForceFiltering();
							break;
					}
					// groupResult is set only for the folder, type and category groupings.
					groupResult?.RaiseLargestFactorsChanged();
				});
				MainWindow.Instance?.UpdateContent(UpdateContentFlags.All);
			}
			catch
			{
			}
		}
#endif

		public async Task ScanFolder()
		{
			try
			{
				// Reset before rescanning so no value from an earlier scan survives.
				_FillGradeValue = null;
				await ScanAllFoldersConcurrently();
			}
			catch (Exception ex)
			{
				Log?.Error("ScanFolder", ex);
			}
		}

		public async Task ScanOneFolder()
		{
			try
			{
				IsScanInProgress = true;
				if (IsScanCancelled)
				{
					ScanReport(ScanProgressState.StateType.Cancelled);
					NotifyParentOfFinishedScan(isCancelled: true);
					return;
				}
				// Skips inaccessible folders, reparse points that aren't cloud objects, excluded
				// cloud objects below the sub-root, and folders already analysed. The parent is
				// still notified, so its count of finished subfolders completes.
				if (!IsAccessible || (IsReparsePoint && !SharedConfig.UserSettings.CloudFolders.IsCloudObject(FullName, IsFolder)) || (!IsSubRoot && SharedConfig.UserSettings.CloudFolders.IsCloudObjectExcluded(FullName, IsFolder)) || IsFolderAnalyzed)
				{
					ScanReport(ScanProgressState.StateType.InProgress);
					NotifyParentOfFinishedScan(isCancelled: false);
					return;
				}
				await ScanChildrenOfThisFolder().ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (Exception ex)
			{
				Log?.Error("ScanOneFolder", ex);
			}
		}

		public async Task ScanOneFolderPreparation()
		{
			try
			{
				if (AbstractRootVolume != null)
				{
					// Stamps the root with the scan start time.
					AbstractRootVolume.DateCreated = DateTime.Now;
				}
				Log?.Info("Start scan of drive {0}", AbstractRootVolume?.Name);
				SetRunning();
				// Must run before the scan, which feeds the incremental tracker.
				InitializeIncrementalStatistics();
				await ScanOneFolder().ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (Exception ex)
			{
				Log?.Error("ScanOneFolderPreparation", ex);
			}
		}
	}
}
