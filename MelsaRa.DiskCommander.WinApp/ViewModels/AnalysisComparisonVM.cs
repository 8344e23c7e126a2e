using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

public class AnalysisComparisonVM : ObservableObject
{
    #region Fields

    /// <summary>
    /// Progress is reported once per 20,000 paths, so a 100,000-path comparison sends five Compare
    /// updates between its start and end reports.
    /// </summary>
    private const int ProgressReportInterval = 20_000;
    private const int TopGrowingFolderCount = 5;

    private FileObject? _analysis1;
    private FileObject? _analysis2;
    private bool _isComparing;
    private DateTime? _analysis1Date;
    private DateTime? _analysis2Date;
    private string _analysis1Name = string.Empty;
    private string _analysis2Name = string.Empty;
    private ComparisonStatistics? _statistics;
    private List<ComparisonItemVM> _allItems = new();
    private FileObject? _resultOlder;
    private FileObject? _resultNewer;

    #endregion

    #region Properties

    /// <summary>
    /// Analysis to display in the left pane.
    /// </summary>
    public FileObject? Analysis1
    {
        get => _analysis1;
        set
        {
            // Setting the same instance again raises nothing, so a shown result is kept when a
            // binding writes back an unchanged value.
            if (_analysis1 != value)
            {
                _analysis1 = value;
                RaisePropertyChanged(nameof(Analysis1));
                Analysis1Name = value?.Name ?? string.Empty;
                Analysis1Date = value?.AnalysisCreated;

                // A new analysis invalidates the shown result without clearing it; HasResult turns
                // false because the result no longer references both analyses.
                RaiseResultChanged();
            }
        }
    }

    /// <summary>
    /// Analysis to display in the right pane
    /// </summary>
    public FileObject? Analysis2
    {
        get => _analysis2;
        set
        {
            if (_analysis2 != value)
            {
                _analysis2 = value;
                RaisePropertyChanged(nameof(Analysis2));
                Analysis2Name = value?.Name ?? string.Empty;
                Analysis2Date = value?.AnalysisCreated;

                RaiseResultChanged();
            }
        }
    }

    /// <summary>
    /// Is comparison in progress
    /// </summary>
    public bool IsComparing
    {
        get => _isComparing;
        private set
        {
            _isComparing = value;
            RaisePropertyChanged(nameof(IsComparing));
        }
    }

    /// <summary>
    /// Name of first analysis
    /// </summary>
    public string Analysis1Name
    {
        get => _analysis1Name;
        private set
        {
            _analysis1Name = value;
            RaisePropertyChanged(nameof(Analysis1Name));
        }
    }

    /// <summary>
    /// Name of second analysis
    /// </summary>
    public string Analysis2Name
    {
        get => _analysis2Name;
        private set
        {
            _analysis2Name = value;
            RaisePropertyChanged(nameof(Analysis2Name));
        }
    }

    /// <summary>
    /// Creation date of first analysis
    /// </summary>
    public DateTime? Analysis1Date
    {
        get => _analysis1Date;
        private set
        {
            _analysis1Date = value;
            RaisePropertyChanged(nameof(Analysis1Date));
        }
    }

    /// <summary>
    /// Creation date of the second analysis.
    /// </summary>
    public DateTime? Analysis2Date
    {
        get => _analysis2Date;
        private set
        {
            _analysis2Date = value;
            RaisePropertyChanged(nameof(Analysis2Date));
        }
    }

    /// <summary>
    /// All comparison items (added, deleted, modified and unchanged ones).
    /// Empty until a comparison has run over the current analyses.
    /// </summary>
    public IReadOnlyList<ComparisonItemVM> AllItems => HasResult ? _allItems : Array.Empty<ComparisonItemVM>();

    /// <summary>
    /// Statistics of the last comparison, or <see langword="null"/> when no comparison ran over the current analyses.
    /// </summary>
    public ComparisonStatistics? Statistics
    {
        get => HasResult ? _statistics : null;
        private set
        {
            _statistics = value;
            RaisePropertyChanged(nameof(Statistics));
        }
    }

    /// <summary>
    /// Whether a comparison has completed over the current analyses.
    /// </summary>
    public bool HasResult => _statistics != null && ReferenceEquals(_resultOlder, _analysis1)
        && ReferenceEquals(_resultNewer, _analysis2);

    /// <summary>
    /// Tells the bindings that the shown result changed, directly or by invalidation.
    /// </summary>
    private void RaiseResultChanged()
    {
        RaisePropertyChanged(nameof(AllItems));
        RaisePropertyChanged(nameof(Statistics));
        RaisePropertyChanged(nameof(HasResult));
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Compares <see cref="Analysis1"/> against <see cref="Analysis2"/>, a new
    /// comparison replacing any shown one.
    /// </summary>
    /// <param name="progress">Reported with the current phase; <see langword="null"/> switches
    /// reporting off.</param>
    /// <param name="cancellationToken">Stops the comparison; the comparison shown before stays
    /// in that case.</param>
    /// <returns><see langword="true"/> when comparison was successful, <see langword="false"/> otherwise.</returns>
    public async Task<bool> CompareAnalysesAsync(IProgress<ComparisonProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The analyses are captured before the await, so a change of Analysis1 or Analysis2 during
        // the run cannot mix two pairs. The result then records the captured pair, and HasResult
        // stays false if the user switched meanwhile.
        FileObject? analysis1 = Analysis1;
        FileObject? analysis2 = Analysis2;

        if (analysis1 == null || analysis2 == null)
        {
            return false;
        }

        IsComparing = true;

        // Only cancellation is caught; any other exception from the comparison reaches the caller,
        // with IsComparing still reset by finally.
        try
        {
            // Run comparison on background thread
            (List<ComparisonItemVM> items, ComparisonStatistics statistics) =
                await Task.Run(() => BuildComparison(analysis1, analysis2, progress, cancellationToken), cancellationToken);

            // Back on the calling thread the result replaces the outgoing one.
            _allItems = items;
            // The result pair is set before Statistics raises its change, so bindings reading
            // HasResult during that notification already see the new pair.
            _resultOlder = analysis1;
            _resultNewer = analysis2;
            Statistics = statistics;
            RaisePropertyChanged(nameof(AllItems));
            RaisePropertyChanged(nameof(HasResult));

            progress?.Report(new ComparisonProgress(
                ComparisonPhase.Completed, items.Count, items.Count));

            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            IsComparing = false;
        }
    }

    /// <summary>
    /// Whether the shown result is built over exactly this analysis. Used to decide whether
    /// an edit of the analysis invalidates it.
    /// </summary>
    internal bool Holds(FileObject analysis) =>
        _statistics != null && (ReferenceEquals(_resultOlder, analysis) || ReferenceEquals(_resultNewer, analysis));

    /// <summary>
    /// Clears the comparison and both analyses.
    /// </summary>
    public void Clear()
    {
        _allItems = new List<ComparisonItemVM>();
        _resultOlder = null;
        _resultNewer = null;
        // The setters raise RaiseResultChanged while Statistics still holds the old value, but
        // HasResult is already false because the result pair was cleared first.
        Analysis1 = null;
        Analysis2 = null;
        Statistics = null;
        RaisePropertyChanged(nameof(AllItems));
        RaisePropertyChanged(nameof(HasResult));
    }

    /// <summary>
    /// Compares two analyses item by item. Resting on no state, so it runs anywhere;
    /// the publishing of the results is the caller's.
    /// </summary>
    private static (List<ComparisonItemVM> Items, ComparisonStatistics Statistics) BuildComparison(
        FileObject analysis1, FileObject analysis2, IProgress<ComparisonProgress>? progress,
        CancellationToken cancellationToken)
    {
        // HTTP paths from the WebDAV browser are case-sensitive; local analyses are
        // matched case-insensitively the way NTFS compares names.
        bool isRemote = IsRemoteAnalysis(analysis1) && IsRemoteAnalysis(analysis2);
        var comparer = isRemote ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

        // Index both analyses by their relative paths
        progress?.Report(new ComparisonProgress(ComparisonPhase.LoadOlder, 0, 0));
        var items1 = BuildItemDictionary(analysis1, comparer, cancellationToken);
        progress?.Report(new ComparisonProgress(ComparisonPhase.LoadNewer, 0, 0));
        var items2 = BuildItemDictionary(analysis2, comparer, cancellationToken);

        // Get all paths incl their union (needed to get ADDED & REMOVED items)
        var allPaths = new HashSet<string>(items1.Keys, comparer);
        // Keys from the two analyses are merged by the same comparer, so paths differing only in
        // case count as one path in local comparisons.
        allPaths.UnionWith(items2.Keys);

        var items = new List<ComparisonItemVM>(allPaths.Count);
        var statistics = new ComparisonStatistics();
        var folderDeltas = new Dictionary<string, long>(comparer);

        var sizes1 = FolderSizesOf(items1, comparer);
        var sizes2 = FolderSizesOf(items2, comparer);
        // Folder change is decided up front from all paths, because a folder is reached in the
        // sorted loop before the files below it.
        var changedFolders = ChangedFoldersOf(allPaths, items1, items2, comparer);

        progress?.Report(new ComparisonProgress(
            ComparisonPhase.Compare, 0, allPaths.Count));
        int processedCount = 0;

        // Process ALL paths in the comparison (including unchanged ones)
        foreach (var path in allPaths.OrderBy(p => p, comparer))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The pre-increment counts the current path, so the first report comes after exactly
            // 20,000 paths, not at zero.
            if (++processedCount % ProgressReportInterval == 0)
            {
                progress?.Report(new ComparisonProgress(
                    ComparisonPhase.Compare, processedCount, allPaths.Count));
            }

            bool inAnalysis1 = items1.TryGetValue(path, out FileObject? fileObject1);
            bool inAnalysis2 = items2.TryGetValue(path, out FileObject? fileObject2);

            // Get display path based on analysis type
            FileObject? displayItem = fileObject2 ?? fileObject1;
            string displayPath;

            if (isRemote)
            {
                // HTTP paths use forward slashes - combine with analysis base path
                // comparer key uses backslashes, so convert to forward slashes for HTTP
                string relativePath = path.Replace('\\', '/');
                // Remote display paths are always built on Analysis2's root, including for deleted
                // items that exist only in the older analysis.
                displayPath = RemoteConnection.CombinePath(analysis2.FullPath ?? string.Empty, relativePath);
            }
            else
            {
                // Local path already contains full path - use as-is
                displayPath = displayItem?.FullPath ?? path;
            }

            var item = new ComparisonItemVM
            {
                Path = displayPath,
                Name = Path.GetFileName(displayPath) ?? displayPath
            };

            if (inAnalysis1 && inAnalysis2)
            {
                // When the two sides disagree on being a folder, the older side decides, and
                // folder rules then apply to both sizes.
                item.IsFolder = fileObject1?.IsFolder ?? false;
                item.SizeAnalysis1 = SizeOf(fileObject1, path, sizes1);
                item.SizeAnalysis2 = SizeOf(fileObject2, path, sizes2);
                item.ModifiedDateAnalysis1 = fileObject1?.ModifiedDate;
                item.ModifiedDateAnalysis2 = fileObject2?.ModifiedDate;

                // A folder present in both is Modified only when something below it was added,
                // deleted or changed; its own date is ignored.
                bool isChanged = item.IsFolder ? changedFolders.Contains(path) : IsFileModified(fileObject1, fileObject2);

                item.ChangeStatus = isChanged
                    ? ComparisonItemVM.ChangeType.Modified
                    : ComparisonItemVM.ChangeType.Unchanged;

                // Mirror display properties from newer FileObject
                PopulateDisplayProperties(item, fileObject2);
            }
            else if (inAnalysis2)
            {
                item.IsFolder = fileObject2?.IsFolder ?? false;
                item.SizeAnalysis2 = SizeOf(fileObject2, path, sizes2);
                item.ModifiedDateAnalysis2 = fileObject2?.ModifiedDate;
                item.ChangeStatus = ComparisonItemVM.ChangeType.Added;

                // Mirror display properties from newer FileObject
                PopulateDisplayProperties(item, fileObject2);
            }
            else
            {
                item.IsFolder = fileObject1?.IsFolder ?? false;
                item.SizeAnalysis1 = SizeOf(fileObject1, path, sizes1);
                item.ModifiedDateAnalysis1 = fileObject1?.ModifiedDate;
                item.ChangeStatus = ComparisonItemVM.ChangeType.Deleted;

                // Mirror display properties from older FileObject
                PopulateDisplayProperties(item, fileObject1);
            }

            Count(statistics, folderDeltas, item);
            items.Add(item);
        }

        // This check catches a cancellation that arrives after the last path, so a cancelled run
        // never publishes a result.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new ComparisonProgress(ComparisonPhase.Build, items.Count, items.Count));

        statistics.TotalItems = items.Count;
        // Only net-growing folders are ranked; shrinking or zero-delta folders never appear, so
        // fewer than five entries are possible.
        statistics.TopGrowingFolders = folderDeltas
            .Where(p => p.Value > 0)
            .OrderByDescending(p => p.Value)
            .Take(TopGrowingFolderCount)
            .Select(p => new ComparisonFolderGrowth(p.Key, p.Value))
            .ToList();

        return (items, statistics);
    }

    /// <summary>
    /// Compares size and last modified date. Files only - folder dates move whenever
    /// any entry inside them changes, so they would call every folder on the path changed.
    /// </summary>
    private static bool IsFileModified(FileObject? older, FileObject? newer)
    {
        // A file absent on either side compares as null against a value and therefore counts as
        // modified.
        if (older?.Size != newer?.Size)
        {
            return true;
        }

        return older?.ModifiedDate != newer?.ModifiedDate;
    }

    /// <summary>
    /// Size compared for an entry. A folder is compared by what is inside it: the folder's
    /// own object may carry no size at all.
    /// </summary>
    private static long SizeOf(FileObject? fileObject, string path, Dictionary<string, long> folderSizes)
    {
        // A null object is not a folder and yields size 0.
        if (fileObject?.IsFolder != true)
        {
            return fileObject?.Size ?? 0;
        }

        return folderSizes.TryGetValue(path, out long size) ? size : 0;
    }

    /// <summary>
    /// Size of every folder of an analysis: the sum of the files directly in it and in all
    /// folders below it, the folders not carrying a size of their own.
    /// </summary>
    private static Dictionary<string, long> FolderSizesOf(
        Dictionary<string, FileObject> items, StringComparer comparer)
    {
        var sizes = new Dictionary<string, long>(comparer);

        foreach ((string path, FileObject fileObject) in items)
        {
            // Folders are skipped so that each byte is counted once per ancestor, from files only.
            if (fileObject.IsFolder)
            {
                continue;
            }

            long size = fileObject.Size;
            // Example: a 10-byte file at a\b\c.txt adds 10 to "a\b" and to "a". A top-level file
            // adds to no folder.
            foreach (string folder in FoldersAbove(path))
            {
                sizes.TryGetValue(folder, out long sum);
                sizes[folder] = sum + size;
            }
        }

        return sizes;
    }

    /// <summary>
    /// Every folder that changed between the analyses: each path present in only one
    /// analysis or with a changed file in it, with every folder above such a path too -
    /// an added file changes the sizes above it although the folder exists in both.
    /// </summary>
    private static HashSet<string> ChangedFoldersOf(
        IEnumerable<string> paths, Dictionary<string, FileObject> items1,
        Dictionary<string, FileObject> items2, StringComparer comparer)
    {
        var changed = new HashSet<string>(comparer);

        foreach (string path in paths)
        {
            bool inAnalysis1 = items1.TryGetValue(path, out FileObject? fileObject1);
            bool inAnalysis2 = items2.TryGetValue(path, out FileObject? fileObject2);

            // A folder present on both sides never triggers here itself; it is marked only as an
            // ancestor of a triggering path.
            if (inAnalysis1 != inAnalysis2 || (fileObject1?.IsFolder != true && IsFileModified(fileObject1, fileObject2)))
            {
                // The union of the folders above - once one of them is in, every
                // folder above it is in too.
                foreach (string folder in FoldersAbove(path))
                {
                    // Every ancestor of a folder already in the set was added with it, so the walk
                    // can stop at the first repeat.
                    if (!changed.Add(folder))
                    {
                        break;
                    }
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Yields ancestors from nearest to outermost, excluding the path itself. Example: "a\b\c"
    /// gives "a\b", then "a".
    /// </summary>
    private static IEnumerable<string> FoldersAbove(string path)
    {
        // Relative paths are keyed with backslashes.
        int cut = path.LastIndexOf('\\');
        // cut > 0 stops before an empty prefix, so a path starting with a backslash gives no empty
        // folder.
        while (cut > 0)
        {
            yield return path[..cut];
            cut = path.LastIndexOf('\\', cut - 1);
        }
    }

    /// <summary>
    /// Adds the item to the statistics. A file's size change counts into the folder
    /// directly containing it too.
    /// </summary>
    private static void Count(ComparisonStatistics statistics, Dictionary<string, long> folderDeltas,
        ComparisonItemVM item)
    {
        switch (item.ChangeStatus)
        {
            case ComparisonItemVM.ChangeType.Added:
                statistics.AddedItems++;
                statistics.ChangedItems++;
                break;
            case ComparisonItemVM.ChangeType.Deleted:
                statistics.DeletedItems++;
                statistics.ChangedItems++;
                break;
            case ComparisonItemVM.ChangeType.Modified:
                statistics.ModifiedItems++;
                statistics.ChangedItems++;
                break;
            default:
                statistics.UnchangedItems++;
                break;
        }

        // Folders count only toward item totals; byte totals and folder deltas come from files, so
        // sizes are not counted twice.
        if (item.IsFolder)
        {
            return;
        }

        switch (item.ChangeStatus)
        {
            case ComparisonItemVM.ChangeType.Added:
                statistics.AddedFiles++;
                statistics.AddedBytes += item.SizeAnalysis2;
                break;
            case ComparisonItemVM.ChangeType.Deleted:
                statistics.DeletedFiles++;
                statistics.DeletedBytes += item.SizeAnalysis1;
                break;
            case ComparisonItemVM.ChangeType.Modified:
                statistics.ModifiedFiles++;
                statistics.ModifiedDelta += item.SizeDifference;
                break;
            default:
                // Unchanged files add no delta.
                statistics.UnchangedFiles++;
                return;
        }

        // The containing folder absorbs the delta.
        string? folder = item.Path.Contains("://", StringComparison.Ordinal)
            ? item.Path[..Math.Max(0, item.Path.LastIndexOf('/'))]
            : Path.GetDirectoryName(item.Path);

        if (!string.IsNullOrEmpty(folder))
        {
            folderDeltas.TryGetValue(folder, out long delta);
            // Only the direct parent gets the delta, so growth inside subfolders does not roll up
            // into the ranking of higher folders.
            folderDeltas[folder] = delta + item.SizeDifference;
        }
    }

    /// <summary>
    /// Builds dictionary of all paths with their FileObjects, both files and directories.
    /// </summary>
    internal static Dictionary<string, FileObject> BuildItemDictionary(FileObject root, StringComparer comparer,
        CancellationToken cancellationToken)
    {
        var dict = new Dictionary<string, FileObject>(comparer);

        // Note: FileObject.FullPath includes parent paths, so we need rootPath to calculate relative paths.
        string rootPath = root.FullPath;

        // Traverse all objects in the given root
        TraverseFileObject(root, dict, rootPath, cancellationToken);

        return dict;
    }

    /// <summary>
    /// Recursively traverses a FileObject tree and adds all paths to the dictionary.
    /// </summary>
    /// <remarks>
    /// Key is a path relative to the rootPath (which includes parent paths). The relative path consistently 
    /// uses backslashes.
    /// </remarks>
    /// <param name="root">Root FileObject to traverse.</param>
    /// <param name="dict">Dictionary to populate.</param>
    /// <param name="rootPath">Root path to calculate relative paths.</param>
    private static void TraverseFileObject(FileObject root, Dictionary<string, FileObject> dict, string rootPath,
        CancellationToken cancellationToken)
    {
        var stack = new Stack<FileObject>();
        // An explicit stack avoids recursion depth limits on deep trees; traversal order does not
        // matter because results are keyed by path.
        stack.Push(root);

        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var current = stack.Pop();

            // Add this object to dictionary using relative path as key
            if (!string.IsNullOrEmpty(current.FullPath))
            {
                // Calculate relative path by removing rootPath
                string relativePath = GetRelativePath(current.FullPath, rootPath);
                // The root itself maps to an empty relative path and is left out, so it never
                // appears as an item.
                if (!string.IsNullOrEmpty(relativePath))
                {
                    // Indexer assignment lets a later object with the same key silently replace an
                    // earlier one instead of throwing.
                    dict[relativePath] = current;
                }
            }

            // Recursively traverse children for folders
            if (current.IsFolder && current.Children != null)
            {
                foreach (var child in current.Children)
                {
                    stack.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// Whether the analysis references a remote (HTTP/WebDAV) source, either as its
    /// original location or as a locally stored copy of one.
    /// </summary>
    private static bool IsRemoteAnalysis(FileObject analysis) => analysis.IsRemote || analysis.IsRemoteSnapshot;

    /// <summary>
    /// Calculates the relative path by removing the root path prefix.
    /// </summary>
    /// <param name="fullPath">Full path including root path prefix (e.g., "F:\folder\file.txt").</param>
    /// <param name="rootPath">Root path to remove (e.g., "F:\folder").</param>
    /// <returns>Relative path with consistent backslashes (e.g., "file.txt").</returns>
    private static string GetRelativePath(string fullPath, string rootPath)
    {
        if (string.IsNullOrEmpty(rootPath) || string.IsNullOrEmpty(fullPath))
        {
            return fullPath;
        }

        // Normalize trailing slashes
        string normalizedRoot = rootPath.TrimEnd('\\', '/');
        string normalizedFull = fullPath.TrimEnd('\\', '/');

        // If root path is a prefix of full path, remove it
        if (normalizedFull.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            string relative = normalizedFull.Substring(normalizedRoot.Length);
            // Remove leading slash/backslash and normalize to backslashes
            return relative.TrimStart('\\', '/').Replace('/', '\\');
        }

        // Root not found, return original path
        return fullPath;
    }

    /// <summary>
    /// Mirrors the visual attributes of a FileObject onto the comparison item.
    /// No-op when fileObject is null, leaving the target attributes at their defaults.
    /// </summary>
    private static void PopulateDisplayProperties(ComparisonItemVM item, FileObject? fileObject)
    {
        if (fileObject is null)
        {
            return;
        }
        item.IsHidden = fileObject.IsHidden;
        item.IsEncrypted = fileObject.IsEncrypted;
        item.IsCompressed = fileObject.IsCompressed;
        item.IsAccessible = fileObject.IsAccessible;
        item.Ignored = fileObject.Ignored;
        item.Category = fileObject.Category;
    }

    #endregion
}
