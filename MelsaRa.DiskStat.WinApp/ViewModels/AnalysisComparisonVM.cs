/*
 * Compares two analysed directory trees and lists each entry as added, deleted, modified or
 * unchanged. Setting Analysis1 and Analysis2 also fills their name and date fields.
 * CompareAnalyses flattens each tree into a dictionary keyed by the path relative to that tree's
 * own root. It then walks the union of both key sets in order and builds one ComparisonItemVM per
 * path into _allItems. RefreshFilteredItems copies _allItems into the bound ComparisonItems,
 * dropping unchanged rows while ShowOnlyChanges is on, and it runs again whenever that flag flips,
 * so filtering never needs a new comparison.
 */
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace MelsaRa.DiskStat.WinApp.ViewModels
{
    /// <summary>
    /// Expects both analyses to be set before CompareAnalyses is called; the result is read from
    /// ComparisonItems.
    /// </summary>
    public class AnalysisComparisonVM : ObservableObject
    {
        private ObservableCollection<ComparisonItemVM> _comparisonItems = new ObservableCollection<ComparisonItemVM>();
        /// <summary>
        /// Starts true, so the first result shows only differences.
        /// </summary>
        private bool _showOnlyChanges = true;
        private string _analysis1Name = String.Empty;
        private string _analysis2Name = String.Empty;
        private DateTime? _analysis1Date;
        private DateTime? _analysis2Date;
        /// <summary>
        /// Every row of the last comparison, filtered or not; ComparisonItems is always rebuilt
        /// from this list.
        /// </summary>
        private ObservableCollection<ComparisonItemVM> _allItems = new ObservableCollection<ComparisonItemVM>();

        public FileObject? Analysis1
        {
            get { return _analysis1; }
            set
            {
                // Name and date are refreshed only when a different object is assigned; assigning
                // null clears the name to empty and the date to null.
                if (_analysis1 != value)
                {
                    _analysis1 = value;
                    RaisePropertyChanged("Analysis1");
                    Analysis1Name = value?.Name ?? String.Empty;
                    Analysis1Date = value?.AnalysisCreated;
                }
            }
        }
        private FileObject? _analysis1;

        public FileObject? Analysis2
        {
            get { return _analysis2; }
            set
            {
                // Same as Analysis1: the name and date follow the assigned object, or clear when
                // it is null.
                if (_analysis2 != value)
                {
                    _analysis2 = value;
                    RaisePropertyChanged("Analysis2");
                    Analysis2Name = value?.Name ?? String.Empty;
                    Analysis2Date = value?.AnalysisCreated;
                }
            }
        }
        private FileObject? _analysis2;

        /// <summary>
        /// Replacing the collection raises a notification, and later refreshes fill the new
        /// instance.
        /// </summary>
        public ObservableCollection<ComparisonItemVM> ComparisonItems
        {
            get { return _comparisonItems; }
            set
            {
                _comparisonItems = value;
                RaisePropertyChanged("ComparisonItems");
            }
        }

        private bool _isComparing;
        public bool IsComparing
        {
            get { return _isComparing; }
            set
            {
                _isComparing = value;
                RaisePropertyChanged("IsComparing");
            }
        }

        public bool ShowOnlyChanges
        {
            get { return _showOnlyChanges; }
            set
            {
                // Re-filters the stored rows from _allItems only on a real change; no new
                // comparison runs.
                if (_showOnlyChanges != value)
                {
                    _showOnlyChanges = value;
                    RaisePropertyChanged("ShowOnlyChanges");
                    RefreshFilteredItems();
                }
            }
        }

        public String Analysis1Name
        {
            get { return _analysis1Name; }
            set
            {
                _analysis1Name = value;
                RaisePropertyChanged("Analysis1Name");
            }
        }

        public String Analysis2Name
        {
            get { return _analysis2Name; }
            set
            {
                _analysis2Name = value;
                RaisePropertyChanged("Analysis2Name");
            }
        }

        public DateTime? Analysis1Date
        {
            get { return _analysis1Date; }
            set
            {
                _analysis1Date = value;
                RaisePropertyChanged("Analysis1Date");
            }
        }

        public DateTime? Analysis2Date
        {
            get { return _analysis2Date; }
            set
            {
                _analysis2Date = value;
                RaisePropertyChanged("Analysis2Date");
            }
        }

        public void CompareAnalyses()
        {
            // With either side missing nothing is cleared, so the rows from the previous
            // comparison stay in place.
            if (Analysis1 == null || Analysis2 == null)
            {
                return;
            }

            IsComparing = true;
            _allItems.Clear();
            try
            {
                // Keys are paths relative to each root, so trees scanned at different locations
                // still line up: with roots C:\Old and D:\New, the entries C:\Old\a.txt and
                // D:\New\a.txt both map to a.txt.
                Dictionary<String, FileObject> dict1 = BuildItemDictionary(Analysis1);
                Dictionary<String, FileObject> dict2 = BuildItemDictionary(Analysis2);

                // The union holds each path once, whichever side it came from, so each path yields
                // exactly one row.
                HashSet<String> allPaths = new HashSet<String>(dict1.Keys);
                allPaths.UnionWith(dict2.Keys);

                // Sorting gives the rows a stable path order.
                foreach (String path in allPaths.OrderBy(p => p))
                {
                    FileObject? item1 = null;
                    FileObject? item2 = null;

                    Boolean inAnalysis1 = dict1.TryGetValue(path, out item1);
                    Boolean inAnalysis2 = dict2.TryGetValue(path, out item2);

                    // The newer analysis supplies the shown path when it has the entry, otherwise
                    // the older one; the relative key is used only if that entry has no full path.
                    FileObject? displayItem = item2 ?? item1;
                    String fullPath = displayItem?.FullPath ?? path;
                    ComparisonItemVM comparisonItem = new ComparisonItemVM
                    {
                        Path = fullPath,
                        Name = System.IO.Path.GetFileName(fullPath) ?? fullPath
                    };

                    // Both sides present: the row is Modified when size or modified date differ
                    // (for example 1000 versus 1500 bytes) and Unchanged when both match. The
                    // folder flag comes from the old side and the attributes from the new side.
                    if (inAnalysis1 && inAnalysis2)
                    {
                        comparisonItem.IsFolder = item1?.IsFolder ?? false;
                        comparisonItem.SizeAnalysis1 = item1?.Size ?? 0;
                        comparisonItem.SizeAnalysis2 = item2?.Size ?? 0;
                        comparisonItem.ModifiedDateAnalysis1 = item1?.ModifiedDate;
                        comparisonItem.ModifiedDateAnalysis2 = item2?.ModifiedDate;

                        if (item1?.Size != item2?.Size || item1?.ModifiedDate != item2?.ModifiedDate)
                        {
                            comparisonItem.ChangeStatus = ComparisonItemVM.ChangeType.Modified;
                        }
                        else
                        {
                            comparisonItem.ChangeStatus = ComparisonItemVM.ChangeType.Unchanged;
                        }

                        PopulateDisplayProperties(comparisonItem, item2);
                    }
                    else if (inAnalysis2)
                    {
                        // Only in the second analysis: the row is Added, and its first-side size
                        // stays at 0.
                        comparisonItem.IsFolder = item2?.IsFolder ?? false;
                        comparisonItem.SizeAnalysis2 = item2?.Size ?? 0;
                        comparisonItem.ModifiedDateAnalysis2 = item2?.ModifiedDate;
                        comparisonItem.ChangeStatus = ComparisonItemVM.ChangeType.Added;
                        PopulateDisplayProperties(comparisonItem, item2);
                    }
                    else
                    {
                        // Only in the first analysis, since the path came from the union: the row
                        // is Deleted, its second-side size stays at 0, and its attributes come
                        // from the old entry.
                        comparisonItem.IsFolder = item1?.IsFolder ?? false;
                        comparisonItem.SizeAnalysis1 = item1?.Size ?? 0;
                        comparisonItem.ModifiedDateAnalysis1 = item1?.ModifiedDate;
                        comparisonItem.ChangeStatus = ComparisonItemVM.ChangeType.Deleted;
                        PopulateDisplayProperties(comparisonItem, item1);
                    }

                    _allItems.Add(comparisonItem);
                }

                // Publishes the finished rows in one pass after the loop.
                RefreshFilteredItems();
            }
            finally
            {
                // Reset in finally, so an exception during traversal does not leave the flag set.
                IsComparing = false;
            }
        }

        /// <summary>
        /// Clears and refills the existing ComparisonItems instead of replacing it, so bindings
        /// keep the same collection instance.
        /// </summary>
        private void RefreshFilteredItems()
        {
            ComparisonItems.Clear();
            IEnumerable<ComparisonItemVM> itemsToShow = ShowOnlyChanges
                ? _allItems.Where(i => i.ChangeStatus != ComparisonItemVM.ChangeType.Unchanged)
                : _allItems;

            foreach (ComparisonItemVM? item in itemsToShow)
            {
                ComparisonItems.Add(item);
            }
        }

        private Dictionary<String, FileObject> BuildItemDictionary(FileObject root)
        {
            // Ignoring case makes paths that differ only in letter case count as the same entry,
            // both for the key set and for the lookups.
            Dictionary<String, FileObject> dict = new Dictionary<String, FileObject>(StringComparer.OrdinalIgnoreCase);
            String rootPath = root.FullPath;
            TraverseFileObject(root, dict, rootPath);
            return dict;
        }

        private void TraverseFileObject(FileObject fileObject, Dictionary<String, FileObject> dict, String rootPath)
        {
            // Depth-first walk in which a later node with the same relative path overwrites an
            // earlier one. A node without a full path is not recorded, but its children still are.
            if (fileObject == null)
            {
                return;
            }

            if (!String.IsNullOrEmpty(fileObject.FullPath))
            {
                String relativePath = GetRelativePath(fileObject.FullPath, rootPath);
                dict[relativePath] = fileObject;
            }

            // Children are visited only when HasChildren is set and the list exists.
            if (fileObject.HasChildren && fileObject.Children != null)
            {
                foreach (FileObject child in fileObject.Children)
                {
                    TraverseFileObject(child, dict, rootPath);
                }
            }
        }

        /// <summary>
        /// Strips trailing separators from both paths, then removes the root prefix and any leading
        /// separator. For example, root C:\Data\ and path C:\Data\Docs\a.txt give Docs\a.txt. An
        /// empty input, or a path that does not start with the root, comes back unchanged.
        /// </summary>
        private String GetRelativePath(String fullPath, String rootPath)
        {
            if (String.IsNullOrEmpty(rootPath) || String.IsNullOrEmpty(fullPath))
            {
                return fullPath;
            }

            String normalizedRoot = rootPath.TrimEnd('\\', '/');
            String normalizedPath = fullPath.TrimEnd('\\', '/');

            if (normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                return normalizedPath.Substring(normalizedRoot.Length).TrimStart('\\', '/');
            }

            return fullPath;
        }

        /// <summary>
        /// Copies attribute and display fields from whichever entry represents the row; a null
        /// entry leaves the row's defaults.
        /// </summary>
        private void PopulateDisplayProperties(ComparisonItemVM item, FileObject? fileObject)
        {
            if (fileObject == null)
            {
                return;
            }

            item.IsHidden = fileObject.IsHidden;
            item.IsEncrypted = fileObject.IsEncrypted;
            item.IsCompressed = fileObject.IsCompressed;
            item.IsAccessible = fileObject.IsAccessible;
            item.Ignored = fileObject.Ignored;
            item.Category = fileObject.Category;
            item.IconPath = fileObject.IconPath;
        }
    }
}
