/*
 * Shows a stacked storage bar and a legend that split the current FileObject's disk use into fixed
 * file-type groups. UpdateData runs when Compact changes, when the data context updates, and when
 * the object's stats change. It maps each FileCategoryStats entry onto a group, adds a
 * wasted-space figure from WastedSpaceProbe for drive roots, computes percentages and fills the
 * bar and legend. The grouped result is cached per object reference and category count. That cache
 * is dropped when the stats change or when the probe finishes for a root that was shown as
 * pending. A root without a probe result is requested, marked pending and shown as calculating
 * until the static Completed event names that root.
 */
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.DiskCommander.WinApp.Logic.SystemFiles;
using MelsaRa.Shared.Lib.UI.Controls.Progress;
using MelsaRa.Shared.Lib.UI.Converter;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using FileCategoryType = MelsaRa.DiskCommander.LibEngine.DataStructures.FileCategory.CategoryType;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    public partial class FileTypeUsageControl : BaseControl
    {
        /// <summary>
        /// Formats byte counts for both the legend size text and the tooltips.
        /// </summary>
        private readonly BytesConverter _bytesConverter = new();
        /// <summary>
        /// Each group's brush is resolved once and kept for the control's lifetime, so later
        /// resource changes do not reach brushes already looked up.
        /// </summary>
        private readonly Dictionary<FileTypeGroupStats.GroupType, Brush> _brushCache = [];
        /// <summary>
        /// -1 never equals a real count, so a cleared cache can never match by count.
        /// </summary>
        private int _cachedFileCategoryStatsCount = -1;
        
        // Caches the last grouped result to avoid redundant recalculations
        // when UpdateData() is called from multiple triggers
        private List<FileTypeGroupStats> _cachedGroupedStats;
        /// <summary>
        /// Compared by reference, not by value, when deciding whether the cache applies.
        /// </summary>
        private FileObject _cachedFileObject;

        // Root path for which wasted space is still pending; used to avoid
        // re-subscribing / re-checking when no probe result has arrived yet.
        private string _pendingWastedSpaceRoot;

        public static readonly DependencyProperty CompactProperty =
            DependencyProperty.Register(
                nameof(Compact),
                typeof(bool),
                typeof(FileTypeUsageControl),
                new FrameworkPropertyMetadata(
                    false,
                    OnCompactChanged));

        private static void OnCompactChanged(
            DependencyObject target,
            DependencyPropertyChangedEventArgs e)
        {
            if (target is FileTypeUsageControl control)
            {
                control.UpdateData();
            }
        }

        public bool Compact
        {
            get => (bool)GetValue(CompactProperty);
            set => SetValue(CompactProperty, value);
        }

        public FileTypeUsageControl()
        {
            InitializeComponent();

            // The probe may finish after the user already navigated away; once
            // a result lands for the root we are waiting on, redraw the panel.
            // Unsubscribed on unload so the static event root cannot keep us
            // alive after the tab closes.
            WastedSpaceProbe.Completed += OnWastedSpaceReady;
            // Removing before adding leaves exactly one subscription, whether or not the
            // constructor or an earlier Loaded already subscribed.
            Loaded += (_, _) => { WastedSpaceProbe.Completed -= OnWastedSpaceReady; WastedSpaceProbe.Completed += OnWastedSpaceReady; };
            Unloaded += (_, _) => WastedSpaceProbe.Completed -= OnWastedSpaceReady;
        }

        private void OnWastedSpaceReady(object sender, WastedSpaceReadyEventArgs e)
        {
            // Roots are compared case-insensitively, so a result for "c:\" still matches a pending
            // "C:\".
            if (_pendingWastedSpaceRoot == null
                || !string.Equals(_pendingWastedSpaceRoot, e.RootPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Clearing every cache field forces a full regroup, during which TryGetWastedSpace now
            // finds the stored result.
            _pendingWastedSpaceRoot = null;
            _cachedGroupedStats = null;
            _cachedFileCategoryStatsCount = -1;
            _cachedFileObject = null;
            UpdateData();
        }

        public void UpdateData()
        {
            // A data context that is not a FileObject empties the bar, the legend and all caches.
            if (DataContext is not FileObject fileObject)
            {
                ClearData();
                return;
            }
            // When IsControlVisibleForUpdate reports false, nothing is redrawn and the caches are
            // left as they are.
            if (!IsControlVisibleForUpdate()) 
                return;

            IReadOnlyList<FileCategoryStats> fileCategoryStats = fileObject.FileCategoryStats;
            if (fileCategoryStats == null || fileCategoryStats.Count == 0)
            {
                ClearData();
                return;
            }

            // Return cached result if the same FileOject with the same data again
            if (_cachedGroupedStats != null
                && ReferenceEquals(_cachedFileObject, fileObject)
                && _cachedFileCategoryStatsCount == fileCategoryStats.Count
                && !IsCachedWastedSpaceStale())
            {
                // The cache key is the object reference plus the category count; a change of sizes
                // that keeps the count clears the cache in OnFileObjectPropertyChanged.
                UpdateProgressBar(_cachedGroupedStats);
                // The legend texts and tooltips are rebuilt even on a cache hit, so culture
                // formatting is reapplied.
                UpdateLegend(_cachedGroupedStats);
                return;
            }

            // Grouping can request a probe and set the pending root as a side effect.
            List<FileTypeGroupStats> groupedStats = GroupFileTypesByCategory(
                fileObject, fileCategoryStats);
            // Empty when every group has zero size and wasted space is not pending.
            if (groupedStats == null || !groupedStats.Any())
            {
                ClearData();
                return;
            }

            _cachedGroupedStats = groupedStats;
            _cachedFileCategoryStatsCount = fileCategoryStats.Count;
            _cachedFileObject = fileObject;

            UpdateProgressBar(groupedStats);
            UpdateLegend(groupedStats);
        }

        private List<FileTypeGroupStats> GroupFileTypesByCategory(
            FileObject fileObject,
            IReadOnlyList<FileCategoryStats> fileCategoryStats)
        {
            // All eight groups are created up front so the indexer below always finds its key;
            // zero-sized groups are filtered out at the end.
            Dictionary<FileTypeGroupStats.GroupType, FileTypeGroupStats> groups = new(8)
            {
                [FileTypeGroupStats.GroupType.Images] = new(
                    FileTypeGroupStats.GroupType.Images,
                    WinApp.Properties.Resources.FileTypeGroup_Images),
                [FileTypeGroupStats.GroupType.Videos] = new(
                    FileTypeGroupStats.GroupType.Videos,
                    WinApp.Properties.Resources.FileTypeGroup_Videos),
                [FileTypeGroupStats.GroupType.Audio] = new(
                    FileTypeGroupStats.GroupType.Audio,
                    WinApp.Properties.Resources.FileTypeGroup_Audio),
                [FileTypeGroupStats.GroupType.Documents] = new(
                    FileTypeGroupStats.GroupType.Documents,
                    WinApp.Properties.Resources.FileTypeGroup_Documents),
                [FileTypeGroupStats.GroupType.Apps] = new(
                    FileTypeGroupStats.GroupType.Apps,
                    WinApp.Properties.Resources.FileTypeGroup_Apps),
                [FileTypeGroupStats.GroupType.System] = new(
                    FileTypeGroupStats.GroupType.System,
                    WinApp.Properties.Resources.FileTypeGroup_System),
                [FileTypeGroupStats.GroupType.UserData] = new(
                    FileTypeGroupStats.GroupType.UserData,
                    WinApp.Properties.Resources.FileTypeGroup_UserData),
                [FileTypeGroupStats.GroupType.WastedSpace] = new(
                    FileTypeGroupStats.GroupType.WastedSpace,
                    WinApp.Properties.Resources.FileTypeGroup_WastedSpace),
            };

            long totalSize = 0;

            foreach (FileCategoryStats item in fileCategoryStats)
            {
                // Null entries are skipped. Entries without a category are counted as UserData.
                if (item?.Category?.Category is { } category)
                {
                    FileTypeGroupStats.GroupType groupType = MapCategoryToGroup(category);
                    // Several categories can add into one group: Picture 2 MB plus Photo 3 MB
                    // gives Images 5 MB.
                    groups[groupType].SizeOnDisk += item.SizeOnDisk;
                    groups[groupType].FileCount += item.Count;
                    totalSize += item.SizeOnDisk;
                }
                else if (item != null)
                {
                    groups[FileTypeGroupStats.GroupType.UserData].SizeOnDisk += item.SizeOnDisk;
                    groups[FileTypeGroupStats.GroupType.UserData].FileCount += item.Count;
                    totalSize += item.SizeOnDisk;
                }
            }

            // The wasted-space figure is per drive, so it only ever appears
            // on a drive-root FileObject.
            bool wastedSpacePending = false;

            // For a non-root object, or a root still waiting on the probe, nothing is added. In
            // the waiting case the out parameter reports pending as true.
            if (TryGetWastedSpace(fileObject, out long wastedSpaceSizeOnDisk, out wastedSpacePending))
            {
                // The drive figure is assigned rather than added, and it has no file count.
                groups[FileTypeGroupStats.GroupType.WastedSpace].SizeOnDisk = wastedSpaceSizeOnDisk;
                groups[FileTypeGroupStats.GroupType.WastedSpace].FileCount = 0;
                totalSize += wastedSpaceSizeOnDisk;
            }

            // Flag the slot even when the probe is still pending, so the legend
            // shows "Calculating..." instead of a stale 0 B value.
            groups[FileTypeGroupStats.GroupType.WastedSpace].IsPending = wastedSpacePending;

            // Calculate percentages
            if (totalSize > 0)
            {
                // With a total of zero the percentages keep their default. Otherwise, for example,
                // Images 5 GB and Videos 15 GB give 25% and 75%.
                foreach (FileTypeGroupStats group in groups.Values)
                {
                    group.PercentageOfTotal = group.SizeOnDisk * 100.0 / totalSize;
                }
            }

            // A pending wasted-space slot is kept even at 0 B so its calculating text appears.
            return groups.Values
                .Where(g => g.SizeOnDisk > 0 || g.IsPending)
                .OrderByDescending(g => g.SizeOnDisk)
                .ToList();
        }

        /// <summary>
        /// True when the wasted space figure was still pending for the cached
        /// object, but has since come back from the probe.
        /// The category collection is untouched by that, so the usual cache
        /// key check cannot see it happening.
        /// </summary>
        private bool IsCachedWastedSpaceStale()
        {
            // Becomes true once the probe has stored a result for the root left pending by the
            // last grouping, which makes UpdateData skip the cache.
            return _pendingWastedSpaceRoot != null
                && WastedSpaceProbe.TryGetResult(_pendingWastedSpaceRoot, out _);
        }

        /// <summary>
        /// Returns true for a FileObject that points at a file system root
        /// whose wasted space is already known. For a root without a result
        /// yet, the probe is requested and the root is remembered as pending.
        /// </summary>
        private bool TryGetWastedSpace(
            FileObject fileObject,
            out long sizeOnDisk,
            out bool pending)
        {
            // The pending root is reset on every call, so only the object grouped most recently
            // can be waiting.
            sizeOnDisk = 0;
            pending = false;
            _pendingWastedSpaceRoot = null;

            string root = fileObject.FullName;
            // Only an exact root passes: for "C:\Users" the path root is "C:\", which differs,
            // while "C:\" itself matches.
            if (string.IsNullOrEmpty(root) || System.IO.Path.GetPathRoot(root) != root)
            {
                return false;
            }

            // When a result is found, the out parameter already holds the size.
            if (WastedSpaceProbe.TryGetResult(root, out sizeOnDisk))
            {
                return true;
            }

            pending = true;
            _pendingWastedSpaceRoot = root;
            // The request is made each time grouping runs for a root that still has no result.
            WastedSpaceProbe.Request(root);
            return false;
        }

        /// <summary>
        /// Categories not listed here fall into UserData.
        /// </summary>
        private FileTypeGroupStats.GroupType MapCategoryToGroup(FileCategoryType category)
        {
            return category switch
            {
                FileCategoryType.Picture => FileTypeGroupStats.GroupType.Images,
                FileCategoryType.Photo => FileTypeGroupStats.GroupType.Images,
                FileCategoryType.PhotoRaw => FileTypeGroupStats.GroupType.Images,
                FileCategoryType.Video => FileTypeGroupStats.GroupType.Videos,
                FileCategoryType.Music => FileTypeGroupStats.GroupType.Audio,
                FileCategoryType.Document => FileTypeGroupStats.GroupType.Documents,
                FileCategoryType.Application => FileTypeGroupStats.GroupType.Apps,
                FileCategoryType.StoreApp => FileTypeGroupStats.GroupType.Apps,
                FileCategoryType.System => FileTypeGroupStats.GroupType.System,
                _ => FileTypeGroupStats.GroupType.UserData,
            };
        }

        private void UpdateProgressBar(List<FileTypeGroupStats> groupedStats)
        {
            // The bar is rebuilt from scratch each time. Segment values are the group percentages.
            StorageBar.Segments.Clear();
            foreach (FileTypeGroupStats group in groupedStats)
            {
                StackedBarSegment segment = new()
                {
                    Value = group.PercentageOfTotal,
                    Fill = GetGroupBrush(group.Group)
                };

                StorageBar.Segments.Add(segment);
            }
        }

        private string CreateTooltipText(FileTypeGroupStats group)
        {
            // A pending group's tooltip leaves out size, percentage and count, since none of them
            // is known yet.
            if (group.IsPending)
            {
                return $"{group.GroupName}: {WinApp.Properties.Resources.FileTypeUsage_Legend_Calculating}";
            }

            string formattedSize =
                _bytesConverter.Convert(group.SizeOnDisk, typeof(string), null, CultureInfo.CurrentCulture) as string;

            // The format arguments are name, formatted size, percentage and file count, in that
            // order.
            return string.Format(
                WinApp.Properties.Resources.FileTypeUsage_Legend_Tooltip,
                group.GroupName,
                formattedSize,
                group.PercentageOfTotal,
                group.FileCount);
        }

        private Brush GetGroupBrush(FileTypeGroupStats.GroupType groupType)
        {
            if (_brushCache.TryGetValue(groupType, out Brush brush))
            {
                return brush;
            }

            string resourceKey = GroupColorConverter.GetResourceKey(groupType);
            // Gray is used when there is no application or the key resolves to no brush. That
            // fallback is cached as well.
            Brush brushValue = Brushes.Gray;

            // System color keys need to be resolved from Application.Current.Resources

            if (Application.Current?.Resources[resourceKey] is Brush newBrush)
            {
                brushValue = newBrush;
            }

            _brushCache[groupType] = brushValue;
            return brushValue;
        }

        private void UpdateLegend(List<FileTypeGroupStats> groupedStats)
        {
            foreach (FileTypeGroupStats group in groupedStats)
            {
                // The texts are written onto the group objects themselves, so a cached list is
                // updated in place.
                group.SizeText = group.IsPending
                    ? WinApp.Properties.Resources.FileTypeUsage_Legend_Calculating
                    : _bytesConverter.Convert(
                        group.SizeOnDisk,
                        typeof(string),
                        null,
                        CultureInfo.CurrentCulture) as string ?? string.Empty;
                group.LegendTooltip = CreateTooltipText(group);
            }

            // Reset first so that assigning the same list again still
            // refreshes the legend.
            LegendItems.ItemsSource = null;
            // Clearing ItemsSource first makes assigning the same cached list refresh the legend
            // again.
            LegendItems.ItemsSource = groupedStats;
        }

        private void ClearData()
        {
            StorageBar.Segments.Clear();
            LegendItems.ItemsSource = null;
            _cachedGroupedStats = null;
            _cachedFileCategoryStatsCount = -1;
            _cachedFileObject = null;
            // Dropping the pending root makes a late probe result for it be ignored.
            _pendingWastedSpaceRoot = null;
        }

        public override void UpdateDataContext()
        {
            UpdateData();
        }

        protected override void OnFileObjectPropertyChanged(
            object sender,
            PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);

            // A change to either stats property invalidates the cached groups.
            if (e.PropertyName == nameof(FileObject.FileCategoryStats)
                || e.PropertyName == nameof(FileObject.FileTypeStats))
            {
                // The stats changed in place, so the cached groups no longer match.
                _cachedGroupedStats = null;
                // The cache is cleared even when hidden, so the next visible update regroups
                // rather than reusing stale groups.
                if (!IsControlVisibleForUpdate()) return;
                // Lower priority defers the update until after the calculation finished
                Dispatcher.BeginInvoke(
                    new Action(UpdateDataContext),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }
        protected override bool ShouldClearVisualDataOnDataContextChange(
            FileObject newFileObject)
        {
            // Visuals are kept only when the new object already has category stats to draw.
            return !newFileObject.HasFileCategoryStats;
        }
        protected override void ClearVisualData()
        {
            ClearData();
        }
    }
}
