/*
 * Represents one file extension in the file-type analysis with size and count totals, percentage
 * bars measured against the reference object's drive used space, and a tri-state mark for all
 * files of that extension under StatsRoot. PublishTotals pushes new totals and invalidates the
 * cached percentages, which the getters recompute lazily. MarkAll walks the loaded tree, updates
 * MarkedSet in one batch, then lets FileTypeMarkIndex record the result that Marked reads back.
 */
using CCSWE.Collections.ObjectModel;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.UI.MVVM;
using System.Collections.Generic;
using System.Windows.Media;

namespace MelsaRa.DiskCommander.WinApp
{
	public class FileObjectType : ObservableObject
	{
		public string Extension { get; set; } = string.Empty;
		public FileObject? ReferenceFileObject { get; set; }
		public long ExtensionsSizeOnDisk { get; set; }
		public long ExtensionsSize { get; set; }
		public long ExtensionsFileCount { get; set; }
		/// <summary>
		/// Each total is written and announced only when it differs; resetting a cached percentage
		/// to -1 makes its getter recompute on the next read, so bound progress bars follow the new
		/// size.
		/// </summary>
		internal void PublishTotals(long sizeOnDisk, long size, long fileCount)
		{
			if (sizeOnDisk != ExtensionsSizeOnDisk)
			{
				ExtensionsSizeOnDisk = sizeOnDisk;
				_ProgressValueExtensionsSizeOnDisk = -1;
				RaisePropertyChanged("ExtensionsSizeOnDisk");
				RaisePropertyChanged("ProgressValueExtensionsSizeOnDisk");
			}
			if (size != ExtensionsSize)
			{
				ExtensionsSize = size;
				_ProgressValueExtensionsSize = -1;
				RaisePropertyChanged("ExtensionsSize");
				RaisePropertyChanged("ProgressValueExtensionsSize");
			}
			if (fileCount != ExtensionsFileCount)
			{
				ExtensionsFileCount = fileCount;
				RaisePropertyChanged("ExtensionsFileCount");
			}
		}
		public FileObject? StatsRoot { get; internal set; }
        public bool IsAnalyzed => true;
        public bool IsAnyItemMarked => MelsaRa.DiskCommander.WinApp.Logic.Marking.FileTypeMarkIndex.Get(StatsRoot, Extension).Item1 > 0;
        /// <summary>
        /// -1 means not computed; a value is cached only once a non-zero drive used space is known.
        /// </summary>
        private int _ProgressValueExtensionsSizeOnDisk = -1;
		public int ProgressValueExtensionsSizeOnDisk
		{
			get
			{
				if (_ProgressValueExtensionsSizeOnDisk < 0)
				{
					var totalForPercent = ReferenceFileObject?.DriveUsedSpace ?? 0;
					if (totalForPercent != 0)
					{
						// Whole percent of drive used space, truncated: 250 bytes on disk out of
						// 1,000 used gives 25, and 29 out of 1,000 gives 2.
						_ProgressValueExtensionsSizeOnDisk = (int)(totalForPercent != 0 ? (100d * ExtensionsSizeOnDisk) / totalForPercent : 0);
					}
				}
				// When used space is zero the cache stays -1, the bar shows 0 and the next read
				// tries again.
				if (_ProgressValueExtensionsSizeOnDisk >= 0)
				{
					return _ProgressValueExtensionsSizeOnDisk;
				}

				return 0;
			}
		}
		private int _ProgressValueExtensionsSize = -1;
		public int ProgressValueExtensionsSize
		{
			get
			{
				if (_ProgressValueExtensionsSize < 0)
				{
					var totalForPercent = ReferenceFileObject?.DriveUsedSpace ?? 0;
					if (totalForPercent != 0)
					{
						_ProgressValueExtensionsSize = (int)(totalForPercent != 0 ? (100d * ExtensionsSize) / totalForPercent : 0);
					}
				}
				if (_ProgressValueExtensionsSize >= 0)
				{
					return _ProgressValueExtensionsSize;
				}

				return 0;
			}
		}

		public bool IsVolumeOrSubRoot => ReferenceFileObject?.IsVolumeOrSubRoot == true;
        public string FileTypeName => ReferenceFileObject?.FileTypeName ?? string.Empty;
        public string TypeForSorting => FileTypeName;
        public ImageSource? IconPath => ReferenceFileObject?.IconPath;
        /// <summary>
        /// True only when at least one file is counted and all are marked, false when none are,
        /// null for a partial mark; assigning null unmarks like false.
        /// </summary>
        public bool? Marked
        {
            get
            {
                var (marked, total) = MelsaRa.DiskCommander.WinApp.Logic.Marking.FileTypeMarkIndex.Get(StatsRoot, Extension);
                if (total > 0 && marked == total) return true;
                if (marked <= 0) return false;
                return null;
            }
            set
            {
                MarkAll(StatsRoot, value ?? false);
            }
        }

        internal void NotifyMarkedChanged()
        {
            RaisePropertyChanged("Marked");
            RaisePropertyChanged("IsAnyItemMarked");
        }

        private static bool IsFileTypeExtensionMatch(FileObject fileObject, string fileTypeExtension)
        {
            // Case-insensitive comparison, so DOCX and docx are the same type.
            return string.Compare(fileTypeExtension, fileObject.Extension, true) == 0;
        }
        /// <summary>
        /// Depth-first walk with an explicit stack over already loaded children only; a popped
        /// folder that is not analyzed or has no loaded children is skipped, and remote storages or
        /// non-candidate folders are never pushed.
        /// </summary>
        public void MarkAll(FileObject? root, bool value)
        {
            if (root == null)
            {
                return;
            }
            List<FileObject> matches = new List<FileObject>();
            Stack<FileObject> stack = new Stack<FileObject>(new FileObject[1] { root });
            while (stack.Count > 0)
            {
                FileObject fo = stack.Pop();
                if (!fo.IsFolderAnalyzed)
                {
                    continue;
                }

                FileObjectCollection? loaded = fo.LoadedChildren;
                if (loaded == null)
                {
                    continue;
                }
                foreach (FileObject child in loaded)
                {
                    if (child.IsFile)
                    {
                        if (IsFileTypeExtensionMatch(child, Extension))
                        {
                            matches.Add(child);
                        }

                        continue;
                    }
                    if (!child.IsFolderAnalyzed && !child.IsSubRoot && !child.IsVolume)
                    {
                        continue;
                    }
                    if (child.IsRemoteStorages)
                    {
                        continue;
                    }
                    if (child.IsTreeSubFolderCandidate)
                    {
                        stack.Push(child);
                    }
                }
            }
            // The collected files are added or removed in one batch, then FileTypeMarkIndex
            // records the new state for this root and extension, which Marked and IsAnyItemMarked
            // read back.
            if (value)
            {
                MarkedSet.Instance.Add(matches);
            }
            else
            {
                MarkedSet.Instance.Remove(matches);
            }
            MelsaRa.DiskCommander.WinApp.Logic.Marking.FileTypeMarkIndex.Apply(root, Extension, value);
        }
		public override string ToString()
		{
			return FileTypeName;
		}
    }
}
