using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.Shared.Lib.Base;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelsaRa.DiskStat.WinApp.Logic.Statistics;

/// <summary>
/// Collects the statistics of a running scan as files and folders are counted: the largest files
/// and folders, totals per file type and per category, and the filter matches. A maxItems of zero
/// or less means no bound on the largest files and folders lists. Joined from DiskCommander.
/// </summary>
public class IncrementalStatsTracker(int maxItems = 10000000)
{
    private readonly int _maxItems = maxItems > 0 ? maxItems : int.MaxValue;
    private readonly SortedSet<FileObject> _largestFiles = new(new FileSizeComparer());
    private readonly SortedSet<FileObject> _largestFolders = new(new FolderSizeComparer());
    private readonly Dictionary<string, FileTypeTotals> _fileTypes = [];
    private readonly List<FileCategoryStats> _fileCategories = [];
    private readonly List<FileObject> _filteredFiles = [];
    /// <summary>
    /// Smallest size still kept once the bounded list is full; a smaller item is skipped without
    /// touching the set.
    /// </summary>
    private long _minFileSize;
    private long _minFolderSize;
    private readonly object _lock = new();

    /// <summary>
    /// Small direct-mapped cache of parent folders and their cloud state, so sibling files skip the
    /// IsCloudObject lookup. The size must stay a power of two for the mask below.
    /// </summary>
    private readonly FileObject[] _cloudParents = new FileObject[16];
    private readonly bool[] _cloudParentStates = new bool[16];

    private bool IsInCloudFolder(FileObject file)
    {
        if (!SharedConfig.UserSettings.CloudFolders.HasCloudFolders)
        {
            return false;
        }

        FileObject parent = file.Parent;
        if (parent == null)
        {
            return file.IsCloudObject; // a scan root that is itself the cloud folder
        }

        // Identity hash masked to 16 slots; a collision just overwrites the slot and costs a fresh
        // lookup.
        int slot = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(parent) & (_cloudParents.Length - 1);
        if (!ReferenceEquals(_cloudParents[slot], parent))
        {
            _cloudParents[slot] = parent;
            _cloudParentStates[slot] = parent.IsCloudObject;
        }

        return _cloudParentStates[slot];
    }

    public void AddFile(FileObject file)
    {
        if (file is not { IsFile: true })
        {
            return;
        }

        lock (_lock)
        {
            long size = file.SizeOnDisk;
            // The sets sort largest first, so Max is the smallest kept item.
            if (_largestFiles.Count < _maxItems || size > _minFileSize)
            {
                _largestFiles.Add(file);
                if (_largestFiles.Count > _maxItems)
                {
                    // One over the bound: drop the smallest, and the new smallest becomes the
                    // entry threshold.
                    _ = _largestFiles.Remove(_largestFiles.Max!);
                    _minFileSize = _largestFiles.Max!.SizeOnDisk;
                }
                else if (_largestFiles.Count == _maxItems)
                {
                    _minFileSize = _largestFiles.Max!.SizeOnDisk;
                }
            }

            // Files without an extension share one row under the empty key.
            string extension = file.Extension ?? "";
            if (!_fileTypes.TryGetValue(extension, out FileTypeTotals totals))
            {
                // The first file seen for an extension becomes the row's reference file.
                totals = new FileTypeTotals
                {
                    Row = new FileObjectType { ReferenceFileObject = file, Extension = extension },
                };
                _fileTypes[extension] = totals;
            }

            totals.SizeOnDisk += file.SizeOnDisk;
            totals.Size += file.Size;
            totals.FileCount++;

            FileCategory category = file.Category;
            if (category != null)
            {
                FileCategoryStats existing = null;
                bool isCloud = IsInCloudFolder(file);
                // Linear search; the list holds at most two rows per category.
                foreach (FileCategoryStats fc in _fileCategories)
                {
                    if (fc.Category == category && fc.IsCloud == isCloud) { existing = fc; break; }
                }
                if (existing == null)
                {
                    _fileCategories.Add(new FileCategoryStats { Category = category, IsCloud = isCloud, SizeOnDisk = file.SizeOnDisk, Count = 1 });
                }
                else
                {
                    existing.SizeOnDisk += file.SizeOnDisk;
                    existing.Count++;
                }
            }
        }
    }

    public void AddFolder(FileObject folder)
    {
        if (folder is not { IsFolder: true, IsFolderAnalyzed: true })
        {
            return;
        }

        lock (_lock)
        {
            long size = folder.FolderSizeOnDisk;
            if (_largestFolders.Count < _maxItems || size > _minFolderSize)
            {
                _largestFolders.Add(folder);
                if (_largestFolders.Count > _maxItems)
                {
                    _ = _largestFolders.Remove(_largestFolders.Max!);
                    _minFolderSize = _largestFolders.Max!.FolderSizeOnDisk;
                }
                else if (_largestFolders.Count == _maxItems)
                {
                    _minFolderSize = _largestFolders.Max!.FolderSizeOnDisk;
                }
            }
        }
    }

    public void AddFilteredItem(FileObject item)
    {
        if (item == null)
        {
            return;
        }

        lock (_lock)
        {
            _filteredFiles.Add(item);
        }
    }

    public FileObjectCollection GetLargestFiles()
    {
        lock (_lock)
        {
            return new FileObjectCollection(_largestFiles);
        }
    }

    public FileObjectCollection GetLargestFolders()
    {
        lock (_lock)
        {
            return new FileObjectCollection(_largestFolders);
        }
    }

    public FileObjectCollection GetFilteredFiles()
    {
        lock (_lock)
        {
            return new FileObjectCollection(_filteredFiles);
        }
    }

    public FileObjectTypeCollection GetFileTypes()
    {
        lock (_lock)
        {
            FileObjectTypeCollection result = new();
            // Fresh row objects, detached from the live rows that SyncFileTypesInto updates.
            foreach (FileTypeTotals totals in _fileTypes.Values.OrderByDescending(ft => ft.SizeOnDisk))
            {
                result.Add(new FileObjectType
                {
                    ReferenceFileObject = totals.Row.ReferenceFileObject,
                    Extension = totals.Row.Extension,
                    ExtensionsSizeOnDisk = totals.SizeOnDisk,
                    ExtensionsSize = totals.Size,
                    ExtensionsFileCount = totals.FileCount,
                });
            }
            return result;
        }
    }

    public List<FileCategoryStats> GetFileCategories()
    {
        lock (_lock)
        {
            return _fileCategories.OrderByDescending(fc => fc.SizeOnDisk).ToList();
        }
    }

    public bool HasAnyData()
    {
        lock (_lock)
        {
            return _largestFiles.Count > 0
                || _largestFolders.Count > 0
                || _fileTypes.Count > 0
                || _fileCategories.Count > 0
                || _filteredFiles.Count > 0;
        }
    }

    public bool HasLargestFiles()
    {
        lock (_lock)
        {
            return _largestFiles.Count > 0;
        }
    }

    public bool HasLargestFolders()
    {
        lock (_lock)
        {
            return _largestFolders.Count > 0;
        }
    }

    public bool HasFileTypes()
    {
        lock (_lock)
        {
            return _fileTypes.Count > 0;
        }
    }

    public bool HasFileCategories()
    {
        lock (_lock)
        {
            return _fileCategories.Count > 0;
        }
    }

    public bool HasFilteredFiles()
    {
        lock (_lock)
        {
            return _filteredFiles.Count > 0;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _largestFiles.Clear();
            _largestFolders.Clear();
            _fileTypes.Clear();
            _fileCategories.Clear();
            _filteredFiles.Clear();
            _minFileSize = 0;
            _minFolderSize = 0;
        }
    }

    private sealed class FileTypeTotals
    {
        public required FileObjectType Row;
        public long SizeOnDisk;
        public long Size;
        public long FileCount;
    }

    /// <summary>
    /// Ties on size must not compare equal, or the SortedSet would drop one of two same-sized
    /// items. Identity hashes can collide, so the full name decides then.
    /// </summary>
    private static int CompareTieBreak(FileObject x, FileObject y)
    {
        int byHash = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(x)
            .CompareTo(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(y));
        return byHash != 0 ? byHash : string.Compare(x.FullName, y.FullName, System.StringComparison.OrdinalIgnoreCase);
    }

    private class FileSizeComparer : IComparer<FileObject>
    {
        public int Compare(FileObject x, FileObject y)
        {
            // Nulls sort last.
            if (ReferenceEquals(x, y))
            {
                return 0;
            }
            if (x == null)
            {
                return 1;
            }
            if (y == null)
            {
                return -1;
            }

            // Reversed operands sort descending by size.
            int result = y.SizeOnDisk.CompareTo(x.SizeOnDisk);
            return result != 0 ? result : CompareTieBreak(x, y);
        }
    }

    private class FolderSizeComparer : IComparer<FileObject>
    {
        public int Compare(FileObject x, FileObject y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }
            if (x == null)
            {
                return 1;
            }
            if (y == null)
            {
                return -1;
            }

            int result = y.FolderSizeOnDisk.CompareTo(x.FolderSizeOnDisk);
            return result != 0 ? result : CompareTieBreak(x, y);
        }
    }
}
