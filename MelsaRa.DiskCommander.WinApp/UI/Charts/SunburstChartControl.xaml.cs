/*
 * Shows the data-context folder as a sunburst under a path bar and turns clicks into navigation: a
 * folder slice opens in the result pane and the hub opens the parent. Data-context updates, theme
 * toggles and LargestFolderStats changes all end in UpdateData. UpdateData updates the path bar
 * and up state at once but defers the ring rebuild to one Render-priority dispatcher callback.
 * That callback builds a bounded copy of the folder tree with SnapshotBuilder and hands it to the
 * chart.
 */
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.Charts.Core;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.Shared.Lib.UI.Converter;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts
{
    public partial class SunburstChartControl : BaseControl
    {
        /// <summary>
        /// Sizes shown by every snapshot node use two decimals; a null from ConvertBytes becomes an
        /// empty string.
        /// </summary>
        private static readonly Func<long, string> FormatSize = size => Converter.ConvertBytes(size, 2, true) ?? string.Empty;
        /// <summary>
        /// Set while a rebuild is pending, so repeated UpdateData calls before it runs schedule
        /// only one.
        /// </summary>
        private bool _snapshotQueued;

        public SunburstChartControl()
        {
            InitializeComponent();
            Sunburst.SegmentActivated += Sunburst_SegmentActivated;
            Sunburst.HubActivated += Sunburst_HubActivated;
        }

        public void UpdateData()
        {
            if (!(DataContext is FileObject fileObject))
            {
                return;
            }

            if (!IsControlVisibleForUpdate())
            {
                return;
            }

            PathBar.Show(fileObject);
            // The hub acts as an up control only when MapPathBar finds a parent; the hub handler
            // repeats the same lookup when clicked.
            Sunburst.CanGoUp = MapPathBar.ParentOf(fileObject, this) != null;
            QueueSnapshot();
        }

        private void QueueSnapshot()
        {
            if (_snapshotQueued)
            {
                return;
            }

            _snapshotQueued = true;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // Cleared before the rebuild so later requests can queue again. DataContext and
                // visibility are read again because either may have changed since queuing, and a
                // folder without tree-map data clears the chart.
                _snapshotQueued = false;
                if (DataContext is FileObject current && IsControlVisibleForUpdate())
                {
                    Sunburst.SetRoot(current.HasTreeMap ? new SnapshotBuilder().Build(current) : null);
                }
            }), DispatcherPriority.Render);
        }

        // A folder slice opens that folder in the result pane.
        private void Sunburst_SegmentActivated(object? sender, object? tag)
        {
            if (tag is FileObject fileObject && fileObject.IsFolder)
            {
                ContentPane.Of(this)?.ShowFolderInResult(fileObject);
            }
        }

        // The hub navigates one level up.
        private void Sunburst_HubActivated(object? sender, EventArgs e)
        {
            FileObject? parent = MapPathBar.ParentOf(DataContext as FileObject, this);
            if (parent != null)
            {
                MapPathBar.Open(parent, this);
            }
        }

        public override void UpdateDataContext()
        {
            if (!(DataContext is FileObject fileObject))
            {
                return;
            }

            UpdateData();
        }

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            return !newFileObject.HasTreeMap;
        }

        protected override void ClearVisualData()
        {
            Sunburst.SetRoot(null);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            MainWindow.AddToggleResourceShemeCallback(() =>
            {
                UpdateData();
            });
        }

        protected override void OnFileObjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);
            if (e.PropertyName == nameof(FileObject.LargestFolderStats))
            {
                if (!IsControlVisibleForUpdate())
                {
                    return;
                }
                Dispatcher.BeginInvoke((Action)UpdateDataContext, DispatcherPriority.Background);
            }
        }

        // Copies each child collection and keeps only the largest direct children per depth,
        // bounded by a total node count.
        private sealed class SnapshotBuilder
        {
            /// <summary>
            /// Budget for child nodes across the whole snapshot; the root is not counted, and once
            /// the budget is spent, folders reached after that stay leaves.
            /// </summary>
            private const int MaxSnapshotNodes = 20000;
            /// <summary>
            /// One 48-slot buffer per depth, created on first use. Separate slots are needed
            /// because recursing to depth + 1 refills only the next buffer while the loop at this
            /// depth still reads its own.
            /// </summary>
            private readonly FileObject[][] _candidates = new FileObject[7][];
            private readonly long[][] _candidateSizes = new long[7][];
            private int _remaining = MaxSnapshotNodes;
            /// <summary>
            /// Refilled for each folder. One list serves all depths because it is read only in the
            /// selection loop, which ends before any recursion starts.
            /// </summary>
            private readonly System.Collections.Generic.List<FileObject> _children = new();

            public SunburstNode? Build(FileObject fileObject)
            {
                return BuildSnapshot(fileObject, 0);
            }

            private SunburstNode? BuildSnapshot(FileObject fileObject, int depth)
            {
                long size = fileObject.SizeOnDisk;
                var node = new SunburstNode(fileObject.Name ?? string.Empty, size, FormatSize, fileObject)
                {
                    IsFolder = fileObject.IsFolder
                };
                // Children are expanded only at depths 0 to 5, so a node at depth 6 is always a
                // leaf.
                if (depth > 5 || !fileObject.IsFolder || _remaining <= 0)
                {
                    return node;
                }

                FileObjectCollection? children = fileObject.HasChildren ? fileObject.Children : null;
                if (children == null)
                {
                    return node;
                }

                int count = SelectLargestChildren(children, depth);
                FileObject[] selected = _candidates[depth];
                // The budget is checked per child, so a folder may keep only part of its
                // selection.
                for (int i = 0; i < count && _remaining > 0; i++)
                {
                    _remaining--;
                    node.Children.Add(BuildSnapshot(selected[i], depth + 1));
                }

                return node;
            }

            /// <summary>
            /// Keeps the 48 largest children with positive size, in descending order, by insertion.
            /// When the array is full, a child must beat the smallest entry, which it overwrites
            /// before shifting up. Example with three slots holding 50, 30, 10 and a new 40: it
            /// starts in slot 2, 30 moves down, giving 50, 40, 30. Equal sizes do not shift, so
            /// earlier children stay first among ties.
            /// </summary>
            private int SelectLargestChildren(FileObjectCollection children, int depth)
            {
                const int visibleLimit = 48;
                FileObject[] selected = _candidates[depth] ?? (_candidates[depth] = new FileObject[visibleLimit]);
                long[] sizes = _candidateSizes[depth] ?? (_candidateSizes[depth] = new long[visibleLimit]);
                int count = 0;
                children.CopyItemsTo(_children);
                foreach (FileObject child in _children)
                {
                    if (child == null)
                    {
                        continue;
                    }
                    long size = child.SizeOnDisk;
                    if (size <= 0 || (count == selected.Length && size <= sizes[count - 1]))
                    {
                        continue;
                    }

                    int insertAt = count < selected.Length ? count++ : selected.Length - 1;
                    while (insertAt > 0 && sizes[insertAt - 1] < size)
                    {
                        selected[insertAt] = selected[insertAt - 1];
                        sizes[insertAt] = sizes[insertAt - 1];
                        insertAt--;
                    }
                    selected[insertAt] = child;
                    sizes[insertAt] = size;
                }

                return count;
            }
        }
    }
}
