using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.LibUI;
using MelsaRa.DiskCommander.WinApp;
using MelsaRa.DiskCommander.WinApp.Logic.Scan;
using MelsaRa.DiskCommander.WinApp.Logic;


namespace MelsaRa.DiskCommander.WinApp
{
	/// <summary>
	/// Represents Files, Drives and AbstractVolumes
	/// </summary>
	public partial class FileObject : ObservableObject
	{
		/// <summary>
		/// Rebuilds the drive lists from the live volume cache after the hardware environment changed. Returns true if the currently selected item was deleted.
		/// </summary>
		public static bool RefreshDrives(FileObject selectedFolder, List<FileObject> connected = null)
		{
			bool selectedItemDeleted = false;

			if (IsEnumeratingDrives)
			{
				return false;
			}

			InitValidDrives();

			// Build a list of candidates for the current logical drives
			// like C:, D: etc. Prepare for removal of not supported drives.
			List<FileObject> fileObjectsRemovedDrives = [.. AllDrives];

			if (ValidDrives != null)
			{
				foreach (AbstractVolume newDrive in ValidDrives)
				{
					// Check if drive exists already.
					bool processed = false;

					foreach (FileObject fileObject in AllDrives)
					{
						if (newDrive.IsSameDevice(fileObject?.AbstractVolume))
						{
							//A drive can keep its identity while its media state changes.
							if (newDrive.IsReady == fileObject?.AbstractVolume?.IsReady)
							{
								processed = true;
								fileObjectsRemovedDrives.Remove(fileObject);
							}
							else
							{
								if (selectedFolder.IsSameOrChildOf(fileObject))
								{
									selectedItemDeleted = true;
								}

								fileObject?.RemoveVolume();
							}
							break;
						}
					}
					// It is a new drive. Add it.
					if (!processed)
					{
						AddVolume(newDrive);

						if ((connected != null) && !newDrive.IsVirtual)
						{
							FileObject newDriveObject = AllDrives.FirstOrDefault(drive => drive.AbstractRootVolume == newDrive);
							if (newDriveObject != null)
							{
								connected.Add(newDriveObject);
							}
						}
					}
				}
			}

			// Delete drives that are no longer present.
			foreach (FileObject driveObject in fileObjectsRemovedDrives)
			{
				if (selectedFolder.IsSameOrChildOf(driveObject))
				{
					selectedItemDeleted = true;
				}

				driveObject.RemoveVolume();
			}

			if ((RememberedDrivesGroup != null) && (RememberedDrivesGroup._Children?.Count > 0) == false)
			{
				if (selectedFolder.IsSameOrChildOf(RememberedDrivesGroup))
				{
					selectedItemDeleted = true;
				}

				Root?.RemoveChild(RememberedDrivesGroup);
				RememberedDrivesGroup = null;
			}
			return selectedItemDeleted;
		}

		/// <summary>
		/// Gets the folders for the tree; archives with known children fold between folders and files
		/// </summary>
		public FileObjectCollection TreeFolders
		{
			get
			{
				if (IsBrowsableArchive && !HasChildren)
				{
					return Extras.ArchivePlaceholder ??= [CreateArchivePlaceholder()];
				}
				// Remote folders show the placeholder while unloaded or loading, but not after a
				// load error, so a failed folder ends up with no expander content.
				if (IsRemote && !IsFile && (!HasChildren || IsRemoteLoading))
				{
					if (!HasRemoteLoadError)
					{
						return Extras.ArchivePlaceholder ??= [CreateArchivePlaceholder()];
					}
				}

				// GetValue starts at most one background read per node; until its State reaches 3
				// the tree keeps seeing the placeholder instead of blocking the UI thread.
				if (ShouldReadTreeFoldersInBackground &&
					TreeReads.GetValue(this, node => node.StartTreeRead()).State < 3)
				{
					return Extras.ArchivePlaceholder ??= [CreateArchivePlaceholder()];
				}

				FileObjectCollection folders = SubFolders;
				return ExtrasOrNull?.TreeFolders ?? folders;
			}
		}

		/// <summary>
		/// Builds an unopened archive for the tree and announces the folding change
		/// </summary>
		internal void LoadArchiveForTree()
		{
			if (!IsBrowsableArchive || HasChildren)
			{
				return;
			}

			_ = Children;
			RaisePropertyChanged(nameof(TreeFolders));
		}

		private FileObject CreateArchivePlaceholder()
		{
			return new FileObject(new AbstractFile(AbstractObjectType.None)
			{
				AbstractType = AbstractType.Archive,
				FileAttributes = FileAttributes.Directory
			}, this);
		}

		/// <summary>
		/// True if this folder is expanded while reading it could block the UI
		/// </summary>
		private bool ShouldReadTreeFoldersInBackground
		{
			get
			{
				return IsFolder
					&& !IsVolume
					&& IsNativeNode
					&& IsAccessible
					&& !HasChildren
					&& Application.Current?.Dispatcher?.CheckAccess() == true;
			}
		}

		/// <summary>
		/// Starts one background sweep over this folder's tree children
		/// </summary>
		private TreeRead StartTreeRead()
		{
			TreeRead read = new();
			read.Task = Task.Run(async () =>
			{
				//Let sibling folder reads start before digging into this folder
				await Task.Yield();

				//Mark the sweep started, or leave the read to the UI thread if it took over
				if (Interlocked.CompareExchange(ref read.State, 1, 0) != 0)
				{
					return;
				}

				// The read tree is registered before reading so ReadChildrenInBackground can see
				// the sweep in flight and wait for it rather than reading the same directories
				// twice.
				DirectoryReadTree tree = DirectoryReadTree.Create(FullPath);
				AddReadTreeBuild(this, tree);
				try
				{
					tree.ReadChildren();
				}
				catch (Exception ex)
				{
					// A failed sweep is only logged; the finally block still marks the read done
					// so the tree falls back to reading SubFolders directly.
					Logging.Internals.Log?.Debug("Background tree read of {0} failed: {1}", Name, ex.Message);
				}
				finally
				{
					RemoveReadTreeBuild(this);
					// State 3 means done. It is set before the notification so the re-read of
					// TreeFolders no longer returns the placeholder.
					read.State = 3;
					// The sweep runs on a worker thread, so the change notification is marshalled
					// to the dispatcher.
					RaiseOnUIThread(() => RaisePropertyChanged(nameof(TreeFolders)));
				}
			});
			return read;
		}

		/// <summary>
		/// Adopts a completed background sweep of this folder and builds the children lazily
		/// </summary>
		/// <returns>True if this folder has a background read</returns>
		internal bool LoadFolderForTree()
		{
			if (!TreeReads.TryGetValue(this, out TreeRead read))
			{
				return false;
			}

			if (read.State == 3)
			{
				RaisePropertyChanged(nameof(TreeFolders));
				return true;
			}

			//Take the read over if the sweep has not started yet, otherwise wait for it
			if (Interlocked.CompareExchange(ref read.State, 2, 0) == 1)
			{
				read.Task?.Wait();
			}

			try
			{
				_ = SubFolders;
			}
			catch (Exception ex)
			{
				Logging.Internals.Log?.Debug("Reading {0} for the tree failed: {1}", Name, ex.Message);
			}
			finally
			{
				// Marked done even when reading SubFolders throws, so TreeFolders stops returning
				// the placeholder and the node is not left expanding forever.
				read.State = 3;
				RaisePropertyChanged(nameof(TreeFolders));
			}
			return true;
		}

		/// <summary>
		/// True if this folder's children should be opened off the UI thread before the user walks into them
		/// </summary>
		internal bool ShouldReadChildrenInBackground
		{
			get
			{
				return IsFolder
					&& !IsSubRoot
					&& IsNativeNode
					&& IsAccessible
					&& !HasChildren
					&& Application.Current?.Dispatcher?.CheckAccess() == true;
			}
		}

		/// <summary>
		/// Opens this folder's children off the UI thread so a later expand finds them ready
		/// </summary>
		internal Task ReadChildrenInBackground()
		{
			return Task.Run(async () =>
			{
				//Join an in flight tree sweep of this folder instead of reading the same directories twice
				while (!HasChildren && ChildrenBuildsInFlight.ContainsKey(this))
				{
					await Task.Delay(10).ConfigureAwait(false);
				}

				_ = Children;
				_ = SubFolders;
			});
		}

		private FileObjectCollection BuiltTreeFolders
		{
			get
			{
				return ExtrasOrNull?.TreeFolders ?? _SubFolders;
			}
		}

		/// <summary>
		/// Applies the configured sort order to one parent's tree children
		/// </summary>
		public static IEnumerable<FileObject> ApplyTreeSortOrder(FileObject parent, IEnumerable<FileObject> subFolders)
		{
			// Computer and root nodes keep their fixed group order and are never sorted by the
			// user setting.
			if (parent.IsComputer || parent.IsRoot)
			{
				return subFolders;
			}

			bool desc = SharedConfig.UserSettings.TreeSortDescending;
			IOrderedEnumerable<FileObject> ordered = SharedConfig.UserSettings.TreeSortCriterion switch
			{
				TreeSortCriterionEnum.Size => desc ? subFolders.OrderByDescending(p => p.SizeOnDisk) : subFolders.OrderBy(p => p.SizeOnDisk),
				TreeSortCriterionEnum.ModifiedDate => desc ? subFolders.OrderByDescending(p => p.ModifiedDate) : subFolders.OrderBy(p => p.ModifiedDate),
				_ => desc
					? subFolders.OrderByDescending(TreeSortNameKey, StringComparer.CurrentCultureIgnoreCase)
					: subFolders.OrderBy(TreeSortNameKey, StringComparer.CurrentCultureIgnoreCase),
			};

			// The name is always the tie-breaker, so equal sizes or dates still give a stable,
			// predictable order.
			return ordered.ThenBy(TreeSortNameKey, StringComparer.CurrentCultureIgnoreCase);
		}

		/// <summary>
		/// Name used when sorting, with drive roots falling back to the drive letter. The letter is set in the constructor while the display name waits for volume information
		/// </summary>
		private static string TreeSortNameKey(FileObject fileObject)
		{
			// Drive roots sort by their logical drive letter, since the display name can still be
			// empty while volume information is being read; disk image containers and mounted
			// images sort by name.
			if (fileObject.IsVolume && !fileObject.IsDiskImageContainerFile && !fileObject.IsMountedImageVolume)
			{
				return fileObject.LogicalDiskVolumeRaw ?? fileObject.Name ?? string.Empty;
			}

			return fileObject.Name ?? string.Empty;
		}

		/// <summary>
		/// Re-sorts children that already exist, e.g. our in-memory virtual drives or items that were loaded before the user switched the sort order
		/// </summary>
		private void SortExistingSubFolders()
		{
			SortInPlace(_SubFolders, ApplyTreeSortOrder);
			SortInPlace(ExtrasOrNull?.TreeFolders, ApplyTreeFolderOrder);
		}

		/// <summary>
		/// Applies the folder overview order, keeping archives segregated: folders first, archives after them
		/// </summary>
		public static IEnumerable<FileObject> ApplyTreeFolderOrder(FileObject parent, IEnumerable<FileObject> items)
		{
			// The input is copied once because it is enumerated twice, once for folders and once
			// for archives.
			List<FileObject> list = [.. items];

			return ApplyTreeSortOrder(parent, list.Where(p => !p.IsBrowsableArchive))
				.Concat(ApplyTreeSortOrder(parent, list.Where(p => p.IsBrowsableArchive)));
		}

		/// <summary>
		/// Reorders the children of a collection owned by WPF to the supplied target order without replacing the collection
		/// </summary>
		private void SortInPlace(FileObjectCollection subFolders, Func<FileObject, IEnumerable<FileObject>, IEnumerable<FileObject>> order)
		{
			if (subFolders == null || subFolders.Count < 2) { return; }

			// The target order is computed from a snapshot, since the collection is moved while
			// walking it.
			List<FileObject> target = order(this, [.. subFolders]).ToList();

			// Moving each target item to index i in turn leaves position 0..i settled, so after
			// the loop the collection matches the target order. The collection object stays the
			// same, so bound views keep their state.
			for (int i = 0; i < target.Count; i++)
			{
				int current = subFolders.IndexOf(target[i]);
				//Bubble into place so untouched items keep their relative positions
				if (current >= 0 && current != i)
				{
					subFolders.Move(current, i);
				}
			}
		}

		/// <summary>
		/// Re-sorts all already built subfolder branches when the sort settings change
		/// </summary>
		public static void ApplyTreeSort()
		{
			FileObject root = Root;

			if (root == null)
			{
				return;
			}

			// Iterative walk with an explicit stack so deep trees cannot overflow the call stack;
			// only nodes whose subfolders were already built are visited.
			Stack<FileObject> stack = new([root]);

			while (stack.Count > 0)
			{
				FileObject node = stack.Pop();

				if (node._SubFolders != null)
				{
					node.SortExistingSubFolders();

					foreach (FileObject child in node.ExtrasOrNull?.TreeFolders ?? node._SubFolders)
					{
						stack.Push(child);
					}
				}
			}
		}

		/// <summary>
		/// Raises a property changed event on the UI thread to keep the tiles alive while they load on a worker thread
		/// </summary>
		private void RaiseOnUIThread(Action raise)
		{
			Dispatcher dispatcher = Application.Current?.Dispatcher;

			// During shutdown the notification is dropped rather than queued to a dispatcher that
			// will no longer run it.
			if (dispatcher == null || dispatcher.HasShutdownStarted)
			{
				return;
			}

			if (dispatcher.CheckAccess())
			{
				raise();
			}
			else
			{
				// Background priority lets input and rendering go first; the call returns without
				// waiting.
				_ = dispatcher.BeginInvoke(raise, DispatcherPriority.Background);
			}
		}


		public string OriginalPath
		{
			get
			{
				string path = ParentPath;

				if (IsVolume)
				{
					// For volumes the volume ID is prefixed, so the path names the drive and not
					// only the parent path.
					path = AbstractVolumeID + path;
				}

				return path;
			}
		}


		public string OriginalPathOrDrive
		{
			get
			{
				// Falls back to the logical drive text when the path is null or empty.
				return OriginalPath is { Length: > 0 } path ? path : LogicalDiskVolume;
			}
		}

		public bool IsProgressVisible
		{
			get
			{
				return IsVolume
					|| IsFile
					|| IsSubRoot
					|| FillGradeValue >= 0
					|| IsScanInProgress
					|| IsFolderAnalyzed;
			}
		}

		public bool IsSizeOnDiskVisible
		{
			get { return IsFile || _FolderSizeOnDisk >= 0; }
		}

		public bool IsSizeVisible
		{
			get { return IsFile || _FolderSize >= 0; }
		}

		public bool IsFolderCountVisible
		{
			get { return _FolderCount >= 0 && !IsFile; }
		}

		public bool IsFileCountVisible
		{
			get { return _FileCount >= 0 && !IsFile; }
		}

		public bool IsSizeShareVisible
		{
			get { return IsFile || IsFolderAnalyzed; }
		}

		/// <summary>
		/// Share of this item in percent of the reference size
		/// </summary>
		public int SizeShareValue
		{
			get
			{
				// Sub-roots and the loaded images group always show a full bar, as they are their
				// own reference.
				if (!IsFile && (IsSubRoot || IsLoadedImages))
				{
					return 100;
				}

				long reference = GetShareReferenceSize();
				// Clamped to 100 and truncated. Example: 300 MB on disk against a 1 GB reference
				// gives 29, not 30.
				return reference > 0 ? (int)Math.Min(100, 100.0 * SizeOnDisk / reference) : 0;
			}
		}

		/// <summary>
		/// Share of the files directly in this folder
		/// </summary>
		public int SizeWithoutSubfoldersShareValue
		{
			get
			{
				long reference = GetShareReferenceSize();
				return reference > 0 ? (int)Math.Min(100, 100.0 * FolderSizeOnDiskWithoutSubfolders / reference) : 0;
			}
		}

		/// <summary>
		/// Size the shares refer to: the parent's size or the used space, falling back to the volume's size
		/// </summary>
		private long GetShareReferenceSize()
		{
			long reference = SharedConfig.UserSettings.ShowPercentageOfUsedSpaceRelativeToParent
				? Parent?.SizeOnDisk ?? 0
				: GetUsedSpaceSize(this);

			// A zero reference, e.g. a parent without size or no used space measured yet, falls
			// back to the volume's size; with no volume the share becomes 0.
			return reference > 0 ? reference : GetVolume?.SizeOnDisk ?? 0;
		}

		/// <summary>
		/// Size on disk for the status bar
		/// </summary>
		public string SizeShareText
		{
			get
			{
				return Converter.ConvertBytes(SizeOnDisk, 2, true);
			}
		}

		public string SizeShareToolTip
		{
			get
			{
				// size and share of the file or folder
				List<string> shareParts = [];

				if (IsSizeShareVisible)
				{
					shareParts.Add(string.Format(Properties.Resources.StatusBar_Tooltip_Size, Converter.ConvertBytes(SizeOnDisk, 2, false)));
					// A share that truncates to 0 is shown as "less than 1%" rather than as zero.
					shareParts.Add(SizeShareValue > 0 ? string.Format(Properties.Resources.DiskUsageControl_PercentUsed, SizeShareValue) : Properties.Resources.DiskUsageControl_PercentUsed_Less1);
				}

				if (IsAnalysisCreatedVisible)
				{
					if (AnalysisCreated.HasValue)
					{
						shareParts.Add($"{Properties.Resources.AnalysisCreated}: {AnalysisCreated.Value.ToString("g", CultureInfo.CurrentCulture)}");
					}
				}

				// Returns null rather than an empty string when there is nothing to show.
				return shareParts.Count > 0 ? string.Join(Environment.NewLine, shareParts) : null;
			}
		}

		/// <summary>
		/// Tooltip for the share of the files directly in this folder
		/// </summary>
		public string SizeWithoutSubfoldersShareToolTip
		{
			get
			{
				return BuildShareToolTip(FolderSizeOnDiskWithoutSubfolders, SizeWithoutSubfoldersShareValue);
			}
		}

		/// <summary>
		/// Tooltip for the share of the duplicates of this file size
		/// </summary>
		public string DuplicatesShareToolTip
		{
			get
			{
				long reference = GetShareReferenceSize();
				int share = reference > 0 ? (int)Math.Min(100, 100.0 * DuplicatesOfThisFileSize / reference) : 0;

				return BuildShareToolTip(DuplicatesOfThisFileSize, share);
			}
		}

		/// <summary>
		/// Builds a tooltip with the size and its share
		/// </summary>
		private static string BuildShareToolTip(long sizeOnDisk, int share)
		{
			return string.Join(Environment.NewLine,
				string.Format(Properties.Resources.StatusBar_Tooltip_Size, Converter.ConvertBytes(sizeOnDisk, 2, false)),
				share > 0 ? string.Format(Properties.Resources.DiskUsageControl_PercentUsed, share) : Properties.Resources.DiskUsageControl_PercentUsed_Less1);
		}

		private void RaiseSizeSharePropertyChanges()
		{
			RaisePropertyChanged(nameof(IsSizeShareVisible));
			RaisePropertyChanged(nameof(SizeShareValue));
			RaisePropertyChanged(nameof(SizeWithoutSubfoldersShareValue));
			RaisePropertyChanged(nameof(SizeShareText));
			RaisePropertyChanged(nameof(SizeShareToolTip));
			RaisePropertyChanged(nameof(SizeWithoutSubfoldersShareToolTip));
			RaisePropertyChanged(nameof(DuplicatesShareToolTip));
			RaisePropertyChanged(nameof(FillGradeValue));
		}

		/// <summary>
		/// Re-announces the size shares of this node and every built descendant
		/// </summary>
		public void RefreshSubtreeSizeShares()
		{
			InvalidateShareValues();

			Stack<FileObject> stack = new([this]);

			//Walks only the built part of the tree. Branches that were never opened already report fresh values when opened
			while (stack.Count > 0)
			{
				FileObject node = stack.Pop();
				node.RaiseSizeSharePropertyChanges();

				FileObjectCollection builtChildren = node.BuiltTreeFolders;

				if (builtChildren != null)
				{
					foreach (FileObject child in builtChildren)
					{
						stack.Push(child);
					}
				}
			}
		}

		private void UpdateScanProgressValue()
		{
			bool isScheduledOrRunning = false;

			long totalFolderSizes = 0;
			long totalNormalUsedSpace = 0;

			// For a group node only children that are scanning or scheduled count towards the
			// progress, so finished drives do not inflate it.
			if (IsSubRoot && !IsComputer && (Children != null))
			{
				//Logical Volumes and Remote Storages
				foreach (FileObject childItem in Children)
				{
					if (childItem.IsScanRunningOrScheduled)
					{
						totalFolderSizes += childItem.SizeOnDisk;
						totalNormalUsedSpace += GetUsedSpaceSize(childItem);
						isScheduledOrRunning = true;
					}
				}
			}
			else if (IsVolume)
			{
				isScheduledOrRunning = IsScanRunningOrScheduled;
				if (isScheduledOrRunning)
				{
					totalNormalUsedSpace = GetUsedSpaceSize(this);
					if (Children != null)
					{
						//Logical Volume
						foreach (FileObject childFolder in Children)
						{
							totalFolderSizes += childFolder.SizeOnDisk;
						}
					}
				}
			}

			if (isScheduledOrRunning)
			{
				// With no used space known the previous progress value is kept rather than
				// dividing by zero.
				if (totalNormalUsedSpace != 0)
				{
					// Example: 40 GB of folder sizes found on 160 GB used space gives 25. Floor
					// keeps a scan from showing 100 before it really finishes.
					ScanProgressValue = Math.Floor((totalFolderSizes * 100.0) / totalNormalUsedSpace);
				}
			}
			else
			{
				ScanProgressValue = 0;
			}
		}

		public string ScanProgressValueText
		{
			get { return $"{(ScanProgressValue > 0 ? Math.Round(ScanProgressValue) : 0)}%"; }
		}

		public bool IsScanProgressValueVisible
		{
			get
			{
				//Only for root drives
				if (IsVolume && ScanProgressValue >= 0 && ScanProgressValue < 100)
				{
					return LocalScanTracker?.IsRunning == true;
				}
				return false;
			}
		}

		public bool IsScanStatusFinishedVisible
		{
			get
			{
				//Only for root drives
				return IsVolume && ScanProgressValue == 100;
			}
		}

		public bool IsScanStatusScheduledVisible
		{
			get
			{
				//Only for root drives
				if (IsVolume && ScanProgressValue < 100)
				{
					return LocalScanTracker?.IsScheduled == true;
				}
				return false;
			}
		}

		public bool IsScanStatusCancelledVisible
		{
			get
			{
				//Only for root drives
				if (IsVolume && ScanProgressValue < 100)
				{
					return LocalScanTracker?.IsCancelled == true;
				}
				return false;
			}
		}

		public bool IsDuplicateSearchRunningVisible
		{
			get
			{
				return IsDuplicatesProcessing;
			}
		}

		public bool IsDuplicateResultVisible
		{
			get
			{
				return !IsDuplicatesProcessing && HasDuplicates && (DuplicatesCount > 0);
			}
		}

		public bool IsAnalysisStartable
		{
			get
			{
				return	!IsFile
						&& !IsArchiveEntry
						&& !IsRemoteStorages
						&& !IsVirtual
						&& !IsLoadedSnapshots
						&& !IsRememberedDrivesGroup
						&& !IsLoadedImages
						&& !IsDiskImage
						&& !IsDiskBackup
						&& !IsDiskImageContainerFile;
			}
		}

		public long DriveTotalSize
		{
			get
			{
				if (IsSubRoot)
				{
					long totalSize = 0;

					if (Children != null)
					{
						foreach (FileObject child in Children)
						{
							totalSize += child.DriveTotalSize;
						}
					}

					return totalSize;
				}

				return DriveTotalSizeCached();
			}
		}

		/// <summary>
		/// Reading the drive info is slow, so the total size is remembered per volume in a weak table that never roots the volume
		/// </summary>
		private long DriveTotalSizeCached()
		{
			AbstractVolume volume = AbstractRootVolume;

			if (volume == null)
			{
				return 0;
			}

			// The weak table keys on the volume, so the entry vanishes with it. A failed read
			// caches 0 and is not retried for that volume.
			return _driveTotalSizes.GetValue(volume, key =>
			{
				try
				{
					return new StrongBox<long>(new AbstractDriveInfo(key).TotalSize);
				}
				catch
				{
					return new StrongBox<long>(0);
				}
			}).Value;
		}

		public long DriveAvailableFreeSpace
		{
			get
			{
				if (IsSubRoot)
				{
					long totalSize = 0;

					if (Children != null)
					{
						foreach (FileObject child in Children)
						{
							totalSize += child.DriveAvailableFreeSpace;
						}
					}

					return totalSize;
				}

				// Network folder volumes report no free space here, without querying the drive.
				if (AbstractRootVolume is NetworkFolderVolume)
				{
					return 0;
				}

				try
				{
					return new AbstractDriveInfo(AbstractRootVolume).AvailableFreeSpace;
				}
				catch
				{
					return 0;
				}
			}
		}

		public long DriveUsedSpace
		{
			// Both parts are read afresh on every call, and a failed free space read counts as 0,
			// so the used space can equal the whole drive.
			get { return DriveTotalSize - DriveAvailableFreeSpace; }
		}

		/// <summary>
		/// Returns the used space last measured in the background and starts a new measurement when the value is too old
		/// </summary>
		public bool TryGetRecentUsedSpace(out long usedSpace)
		{
			usedSpace = 0;

			// Only a single real volume has a measured used space; groups and network folders
			// return false.
			if (IsSubRoot || AbstractRootVolume is not AbstractVolume volume || AbstractRootVolume is NetworkFolderVolume)
			{
				return false;
			}

			RecentFreeSpace entry = _recentFreeSpace.GetOrCreateValue(volume);
			long takenAt = Interlocked.Read(ref entry.TakenAt);

			// A takenAt of 0 means never measured, which is why the finally block stores at least
			// 1.
			if (takenAt == 0 || Environment.TickCount64 - takenAt > RecentFreeSpaceMaxAge)
			{
				// The Reading flag lets only one measurement run per volume; other callers get the
				// last value at once.
				if (Interlocked.CompareExchange(ref entry.Reading, 1, 0) == 0)
				{
					_ = Task.Run(() =>
					{
						try
						{
							long totalSize = DriveTotalSize;
							AbstractDriveInfo driveInfo = new(volume);
							// Clamped at 0 in case free space exceeds the cached total size.
							_ = Interlocked.Exchange(ref entry.Value, Math.Max(0, totalSize - driveInfo.AvailableFreeSpace));
						}
						catch
						{
							_ = Interlocked.Exchange(ref entry.Value, 0);
						}
						finally
						{
							_ = Interlocked.Exchange(ref entry.TakenAt, Math.Max(1, Environment.TickCount64));
							_ = Interlocked.Exchange(ref entry.Reading, 0);
						}
					});
				}
			}

			usedSpace = Interlocked.Read(ref entry.Value);
			// Reports success only after a measurement finished before this call and gave a
			// positive value; the first call starts the read and returns false.
			return takenAt != 0 && usedSpace > 0;
		}

		public string DriveTypeName
		{
			get
			{
				if (Parent?.IsNetworkDrives == true)
				{
					return Properties.Resources.NetworkDrive;
				}

				return Parent?.IsLocalDrives == true ? Properties.Resources.LocalDrive : Properties.Resources.Drive;
			}
		}

		public string DriveGroupName
		{
			get
			{
				return IsVolume ? Parent?.Name ?? string.Empty : string.Empty;
			}
		}

		public string DriveSpaceText
		{
			get
			{
				return DriveTotalSize > 0
					? string.Format(Properties.Resources.DriveSpaceFreeOf,
									Converter.ConvertBytes(DriveAvailableFreeSpace, 2, true),
									Converter.ConvertBytes(DriveTotalSize, 2, true))
					: null;
			}
		}

		public string TileSizeText
		{
			get
			{
				return IsVolume
					? DriveSpaceText
					: PrettySize;
			}
		}

		private void RaiseIsScanInProgressPropertyChanges()
		{
			RaisePropertyChanged(nameof(IsScanInProgress));
			RaisePropertyChanged(nameof(IsProgressVisible));
		}

		/// <summary>
		/// Indicates if tree scan is in progress for this LogicalDrives, RemoteStorages or AbstractVolume
		/// </summary>
		public bool IsScanInProgress
		{
			get { return _IsScanInProgress; }
			set
			{
				if (value != _IsScanInProgress)
				{
					_IsScanInProgress = value;
					if (HasPropertyChangedSubscribers)
					{
						RaiseOnUIThread(() => RaiseIsScanInProgressPropertyChanges());
					}

					// A started scan is pushed up to every ancestor; clearing is done separately
					// by ResetParentsScanInProgress.
					if (_IsScanInProgress && (Parent != null))
					{
						Parent.IsScanInProgress = true;
					}
				}
			}
		}

		private void ResetParentsScanInProgress()
		{
			for (FileObject parent = Parent; parent != null; parent = parent.Parent)
			{
				// Stops at the first ancestor that still has a scanning subfolder, since it and
				// everything above stay in progress.
				if (parent._SubFolders?.Any(p => p.IsScanInProgress) == true)
				{
					break;
				}
				else
				{
					parent.IsScanInProgress = false;
				}
			}
		}

		public void RaisePropertiesChanged()
		{
			RaisePropertyChanged("Children");
			RaisePropertyChanged("ChildrenWithoutSubRoots");
			RaisePropertyChanged("SubFolders");
			RaisePropertyChanged("TreeFolders");
			RaisePropertyChanged("IsFolderAnalyzed");
			RaisePropertyChanged("IsAnalyzed");
			RaisePropertyChanged("HasTreeMap");
			RaisePropertyChanged("TreeMapCount");
			RaisePropertyChanged("IsTreeMapProcessing");
			RaisePropertiesChangedAfterAnalysis();
		}

		public void RaisePropertiesChangedAfterAnalysis()
		{
			RaisePropertyChanged("Size");
			RaisePropertyChanged("SizeOnDisk");
			RaisePropertyChanged("FileCount");
			RaisePropertyChanged("FolderCount");
			RaisePropertyChanged("FolderSize");
			RaisePropertyChanged("FolderSizeOnDisk");
			RaisePropertyChanged("IsAccessible");
			RaisePropertyChanged("IsHidden");
			RaisePropertyChanged(nameof(IsSizeVisible));
			RaisePropertyChanged(nameof(IsSizeOnDiskVisible));
			RaisePropertyChanged(nameof(IsFolderCountVisible));
			RaisePropertyChanged(nameof(IsFileCountVisible));
			RaiseSizeSharePropertyChanges();
			UpdateProgressBar();
		}

		public void RaisePropertiesChangedProgress()
		{
			RaisePropertyChanged(nameof(IsProgressVisible));
			RaisePropertyChanged(nameof(IsScanInProgress));
			RaisePropertyChanged(nameof(FillGradeValue));
			RaiseSizeSharePropertyChanges();
			RaisePropertyChanged(nameof(ScanProgressValue));
			RaisePropertyChanged(nameof(ScanProgressValueText));
			UpdateScanStatus();
		}

		public int Level
		{
			get
			{
				if (IsSubRoot)
				{
					// Fixed order of the top groups: local drives, network drives, snapshot, image
					// and remembered groups, then the rest.
					return IsLocalDrives ? 0 : IsNetworkDrives ? 1 : (IsLoadedSnapshots || IsLoadedImages || IsRememberedDrivesGroup) ? 2 : 3;
				}

				return IsFile ? 1 : IsFolder ? 0 : 2;
			}
		}
	}
}
