/*
 * Holds the totals for one file extension and shows them as shares of the drive's used space. Each
 * instance also carries a three-state mark, and changes of that mark are counted per extension in
 * a table that every instance shares. MarkAll walks the analysed folder tree and marks the direct
 * files whose extension matches.
 */
using MelsaRa.Shared.Lib.UI.MVVM;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace MelsaRa.DiskStat.WinApp
{
	public class FileObjectType : ObservableObject
	{
		/// <summary>
		/// -1 means not yet computed; the getter below computes the percentage once and keeps it.
		/// </summary>
		private int _ProgressValueExtensionsSizeOnDisk = -1;

		private int _ProgressValueExtensionsSize = -1;

		private bool? _Marked = false;

		public string Extension { get; set; } = string.Empty;


		/// <summary>
		/// Static, so counts for the same extension string add up across every instance and
		/// collection. Keys use the default comparer on the exact Extension text.
		/// </summary>
		public static Dictionary<string, long> MarkedCountByExtension = new Dictionary<string, long>();

		public long ExtensionsSizeOnDisk { get; set; }

		public long ExtensionsSize { get; set; }

		public long ExtensionsFileCount { get; set; }

		public FileObject ReferenceFileObject { get; set; }

		/// <summary>
		/// True only while the shared count for this extension is above zero; an extension never
		/// marked gives false.
		/// </summary>
		public bool IsAnyItemMarked
		{
			get
			{
				if (MarkedCountByExtension.ContainsKey(Extension))
				{
					return MarkedCountByExtension[Extension] > 0;
				}
				return false;
			}
		}

		public int ProgressValueExtensionsSizeOnDisk
		{
			get
			{
				// Computed only once DriveUsedSpace is nonzero, so a zero or missing reference
				// yields 0 and is tried again on the next read. After that the cached value stays
				// even if ExtensionsSizeOnDisk changes. Example: 250 on disk out of 1000 used
				// gives 25.
				if (_ProgressValueExtensionsSizeOnDisk < 0)
				{
					long num = ReferenceFileObject?.DriveUsedSpace ?? 0;
					if (num != 0L)
					{
						_ProgressValueExtensionsSizeOnDisk = (int)((num != 0L) ? ((double)(100 * ExtensionsSizeOnDisk) / (double)num) : 0.0);
					}
				}
				if (_ProgressValueExtensionsSizeOnDisk < 0)
				{
					return 0;
				}
				return _ProgressValueExtensionsSizeOnDisk;
			}
		}

		public int ProgressValueExtensionsSize
		{
			get
			{
				// Same caching as ProgressValueExtensionsSizeOnDisk, but based on the plain size;
				// the result is truncated, so 0.99 percent shows as 0.
				if (_ProgressValueExtensionsSize < 0)
				{
					long num = ReferenceFileObject?.DriveUsedSpace ?? 0;
					if (num != 0L)
					{
						_ProgressValueExtensionsSize = (int)((num != 0L) ? ((double)(100 * ExtensionsSize) / (double)num) : 0.0);
					}
				}
				if (_ProgressValueExtensionsSize < 0)
				{
					return 0;
				}
				return _ProgressValueExtensionsSize;
			}
		}

		public bool IsVolumeOrSubRoot => ReferenceFileObject?.IsVolumeOrSubRoot ?? false;

		public string FileTypeName => ReferenceFileObject?.FileTypeName ?? string.Empty;

		public string TypeForSorting => FileTypeName;

		public System.Windows.Media.ImageSource IconPath => ReferenceFileObject?.IconPath;

		public bool? Marked
		{
			get
			{
				return _Marked;
			}
			set
			{
				if (value == _Marked)
				{
					return;
				}
				// null counts as unmarked, so a change from null to false raises Marked but
				// returns before the count is touched.
				bool wasMarked = _Marked ?? false;
				_Marked = value;
				RaisePropertyChanged("Marked");
				if ((value ?? false) == wasMarked)
				{
					return;
				}
				if (MarkedCountByExtension.ContainsKey(Extension))
				{
					// Only a change of marked state counts: marking adds one, unmarking subtracts
					// one. An extension seen for the first time starts at ±1.
					MarkedCountByExtension[Extension] += ((!(value ?? false)) ? (-1) : 1);
				}
				else
				{
					MarkedCountByExtension[Extension] = (value ?? false) ? 1 : (-1);
				}
			}
		}

		public bool IsControlActive => true;

		private static bool IsFileTypeExtensionMatch(FileObject fileObject, string fileTypeExtension)
		{
			// Case is ignored, so ".TXT" matches ".txt".
			return string.Compare(fileTypeExtension, fileObject.Extension, ignoreCase: true) == 0;
		}

		/// <summary>
		/// Depth-first with an explicit stack; a null root does nothing. A folder that isn't
		/// analysed, the root included, is skipped along with its whole subtree.
		/// </summary>
		public void MarkAll(FileObject root, bool value)
		{
			if (root == null)
			{
				return;
			}
			Stack<FileObject> stack = new Stack<FileObject>(new FileObject[1] { root });
			while (stack.Any())
			{
				FileObject fileObject = stack.Pop();
				if (fileObject == null || !fileObject.IsFolderAnalyzed)
				{
					continue;
				}
				if (fileObject?.Children != null && fileObject.HasChildren)
				{
					foreach (FileObject child in fileObject.Children)
					{
						if (IsFileTypeExtensionMatch(child, Extension))
						{
							child.Marked = value;
						}
					}
				}
				if (fileObject?.SubFolders == null || !fileObject.HasSubFolders)
				{
					continue;
				}
				foreach (FileObject subFolder in fileObject.SubFolders)
				{
					// Sub-roots and volumes are pushed even if not analysed, but the check after
					// Pop still skips them unless they are analysed.
					if (subFolder.IsFolderAnalyzed || subFolder.IsSubRoot || subFolder.IsVolume)
					{
						stack.Push(subFolder);
					}
				}
			}
		}

		public override string ToString()
		{
			return FileTypeName;
		}
	}
}
