/*
 * Builds and refreshes a disk statistics page for the FileObject held in DataContext. The page has
 * a map of three fixed rows (largest files, system cleanup and long-unchanged space), a
 * storage-class breakdown, a category chart and two live lists of top files and top folders. The
 * map rows and the live rows are created once in code and later only rewritten. Repaints come from
 * DataContext changes, from FileObject property changes, and from result-registry events that are
 * watched while the control is loaded. Most update paths check visibility first, so a hidden page
 * skips its layout work and catches up when it becomes visible.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.DiskCommander.WinApp.Logic.Tools;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.Charts;
using MelsaRa.DiskCommander.WinApp.UI.Charts.Core;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.ViewModels;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    /// <summary>
    /// The disk statistics page: a map of where the analyzed space of the shown
    /// folder went, live lists of its largest files and folders and its storage
    /// classes. While an analysis waits for its start, an intro offers to start it.
    /// </summary>
    public partial class DiskStatisticsControl
    {
        /// <summary>The result registry whose passes feed the rows.</summary>
        private ResultRegistry _watchedRegistry;

        /// <summary>
        /// Caps how many of the largest files feed the largest-files row's bar and count; the list
        /// is sorted by size before the cap is applied.
        /// </summary>
        private const int MapLargestCount = 10;

        /// <summary>
        /// The three map rows, created once by BuildMapRows in the constructor; UpdateMap returns
        /// early while any of them is still null.
        /// </summary>
        private MapRow _largestRow;
        private MapRow _systemCleanerRow;
        private MapRow _unchangedRow;

        /// <summary>
        /// Pack URI bases for the intro and navigation artwork folders, matching the prefixes of
        /// the literal paths passed to AddMapRow in BuildMapRows.
        /// </summary>
        internal const string ArtworkIntro = "pack://application:,,,/Resources/artwork/intro/";
        internal const string ArtworkNavigation = "pack://application:,,,/Resources/artwork/navigation/";

        /// <summary>
        /// Fixed denominator for single-segment bars: ShowBar turns a fraction into whole shares
        /// out of 1000000, so 0.25 becomes 250000, and passes this same value to SetSegments as the
        /// scale.
        /// </summary>
        private const long ShareScale = 1000000L;

        /// <summary>
        /// Pool sizes for the two live lists; their rows are built once and hidden when there are
        /// fewer entries.
        /// </summary>
        private const int LiveLargestCount = 10;
        private const int LiveFolderCount = 10;

        /// <summary>
        /// Builds the map rows at once so they exist before any data arrives, ties registry
        /// watching to the load lifetime, and repaints everything on becoming visible because
        /// updates are skipped while hidden.
        /// </summary>
        public DiskStatisticsControl()
        {
            InitializeComponent();
            BuildMapRows();
            // WatchPasses is guarded by _watchedRegistry, so a repeated Loaded event does not
            // subscribe twice.
            Loaded += (_, _) => WatchPasses();
            Unloaded += (_, _) => UnwatchPasses();
            // Becoming visible catches up on changes skipped while hidden; calling WatchPasses
            // here also retries when the registry did not exist yet at Loaded time.
            IsVisibleChanged += (_, e) =>
            {
                // NewValue is a boxed bool, so this pattern only matches the switch to visible;
                // hiding the control does nothing here.
                if (e.NewValue is true)
                {
                    WatchPasses();
                    UpdateMap();
                    UpdateChartTiles();
                }
            };
        }

        /// <summary>
        /// Subscribes to the registry's Added and Removed events and to PropertyChanged of each
        /// page already in it, and stores the registry so UnwatchPasses detaches from that same
        /// instance. Returns without doing anything when already watching or when the main window
        /// or its registry is not there yet.
        /// </summary>
        private void WatchPasses()
        {
            if (_watchedRegistry != null)
                return;

            ResultRegistry registry = MainWindow.Instance?.Results;
            if (registry == null)
                return;

            // Stored before subscribing, so any later call returns at the guard above.
            _watchedRegistry = registry;
            registry.Added += Registry_Added;
            registry.Removed += Registry_Removed;
            // Pages present before subscription get their handler here; pages added later get it
            // in Registry_Added.
            foreach (ResultPage page in registry.Results)
                page.PropertyChanged += Pass_PropertyChanged;
        }

        /// <summary>
        /// Mirrors WatchPasses on the stored registry rather than on MainWindow.Instance, so the
        /// handlers come off the same object they were added to even if the window's registry has
        /// changed since.
        /// </summary>
        private void UnwatchPasses()
        {
            ResultRegistry registry = _watchedRegistry;
            if (registry == null)
                return;

            // Cleared first, so a later Loaded or visibility change subscribes afresh.
            _watchedRegistry = null;
            registry.Added -= Registry_Added;
            registry.Removed -= Registry_Removed;
            foreach (ResultPage page in registry.Results)
                page.PropertyChanged -= Pass_PropertyChanged;
        }

        /// <summary>
        /// A page added later is watched like the initial ones and, if it is an analysis, queues a
        /// map repaint.
        /// </summary>
        private void Registry_Added(object sender, ResultPage page)
        {
            page.PropertyChanged += Pass_PropertyChanged;
            MapPassChanged(page);
        }

        /// <summary>
        /// Detaches from the removed page so it no longer triggers repaints; removing an analysis
        /// can change which analysis waits for its start, so the map and intro are repainted for
        /// analysis pages.
        /// </summary>
        private void Registry_Removed(object sender, ResultPage page)
        {
            page.PropertyChanged -= Pass_PropertyChanged;
            MapPassChanged(page);
        }

        /// <summary>
        /// Queues a repaint when a pass changes its State or IsWaiting, or
        /// becomes the current one.
        /// </summary>
        private void Pass_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property names are ignored.
            switch (e.PropertyName)
            {
                case nameof(ResultPage.State):
                case nameof(ResultPage.IsWaiting):
                    if (sender is ResultPage page)
                        MapPassChanged(page);
                    break;
                // Any page kind becoming current queues a repaint, unlike State and IsWaiting,
                // which go through the analysis-only filter; a page that stops being current does
                // nothing.
                case nameof(ResultPage.IsCurrent):
                    if (sender is ResultPage current && current.IsCurrent)
                        QueueMapUpdate();
                    break;
            }
        }

        /// <summary>Only the analysis passes drive the map.</summary>
        private void MapPassChanged(ResultPage page)
        {
            // Passes of other kinds do not affect the map, so their changes queue no repaint.
            if (page.Kind != ResultKind.Analysis) return;
            QueueMapUpdate();
        }

        /// <summary>
        /// Repaints the map at background priority, and only while the control
        /// is visible.
        /// </summary>
        private void QueueMapUpdate()
        {
            // BeginInvoke posts the work to this control's dispatcher, so events raised on other
            // threads still repaint on the UI thread; every call queues its own repaint and none
            // are merged.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Visibility is checked when the queued work runs, not when it is queued, so a
                // page hidden in between is skipped and the IsVisibleChanged handler repaints it
                // later.
                if (IsVisible)
                    UpdateMap();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ------------------------------------------------------------ layout ---

        private void BuildMapRows()
        {
            // Rows are added to MapRows in this order, which is their display order, and only the
            // first gets no top divider. All three pass null as the kind, so the Start and Cancel
            // cases in MapButton_Click, which need a kind, do not match for them.
            _largestRow = AddMapRow(
                "pack://application:,,,/Resources/artwork/intro/largefiles.png",
                null, AnalysisLens.LargestFiles,
                "CategoryFileBrush", first: true);
            // Given the Overview lens, but ShowSystemCleaner sets its action to SystemCleaner, so
            // its button runs the cleanup rather than opening that lens.
            _systemCleanerRow = AddMapRow(
                "pack://application:,,,/Resources/artwork/intro/cleanup.png",
                null, AnalysisLens.Overview,
                "CategorySystemBrush");
            // Same lens as the largest-files row; OnlyUnchanged makes MapButton_Click pass true to
            // ShowLargestFiles for this row.
            _unchangedRow = AddMapRow(
                "pack://application:,,,/Resources/artwork/navigation/age.png",
                null, AnalysisLens.LargestFiles,
                "CategoryNoneBrush", onlyUnchanged: true);
            // AddMapRow leaves the name empty, so the localized names and the unchanged row's
            // tooltip are set here.
            _largestRow.Name.Text = Properties.Resources.Map_Row_LargestFiles;
            _systemCleanerRow.Name.Text = Properties.Resources.Map_Row_SystemCleaner;
            _unchangedRow.Name.Text = Properties.Resources.Map_Row_Unchanged;
            _unchangedRow.Root.ToolTip = Properties.Resources.Map_Unchanged_ToolTip;
        }

        /// <summary>
        /// Builds one map row as a five-column grid inside a bordered container, appends it to
        /// MapRows and returns a MapRow holding every part that later updates rewrite. The
        /// SharedSizeGroup names make the name, amount and action columns line up across the rows
        /// within a shared size scope. Both buttons carry the MapRow in Tag, which is how the
        /// shared click handlers find their row.
        /// </summary>
        private MapRow AddMapRow(
            string artwork, ResultKind? kind, AnalysisLens lens,
            string fillBrushKey, bool first = false, bool onlyUnchanged = false)
        {
            var grid = new Grid
            {
                MinHeight = 44,
                Margin = new Thickness(14, 0, 14, 0),
            };
            // Columns are icon, name with count, bar, amount and buttons; the star column takes
            // the leftover width, so the bar stretches while the others keep their minimum widths.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "MapName", MinWidth = 200 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "MapAmount", MinWidth = 90 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "MapAction", MinWidth = 96 });

            Image icon = ArtworkImage(artwork, 24);
            icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            var text = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // A resource reference rather than a fixed value, so the font size follows later
            // changes to that resource.
            text.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
            // The count starts collapsed; SetCount shows it only for non-empty text.
            var count = new TextBlock
            {
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            count.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            count.SetResourceReference(TextBlock.FontSizeProperty, "ContentSmallTextFontSize");
            var label = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(6, 0, 16, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            label.Children.Add(text);
            label.Children.Add(count);
            ContentFontScaleManager.ShareBaseline(label);
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);

            var bar = new StorageBar(8) { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var tag = new TextBlock
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            tag.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            tag.SetResourceReference(TextBlock.FontSizeProperty, "ContentSmallTextFontSize");
            ContentFontScaleManager.ShareBaseline(tag);

            // Percent is docked right and added first, so with LastChildFill the bar overlay takes
            // the remaining width of the panel.
            var percent = new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            percent.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            percent.SetResourceReference(TextBlock.FontSizeProperty, "ContentSmallTextFontSize");
            ContentFontScaleManager.ShareBaseline(percent);
            DockPanel.SetDock(percent, Dock.Right);
            var barPanel = new DockPanel
            {
                LastChildFill = true,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            barPanel.Children.Add(percent);
            // The bar and the tag share one cell; ShowSegments and ShowTag each collapse the
            // other, so only one of them shows at a time.
            var overlay = new Grid();
            overlay.Children.Add(bar);
            overlay.Children.Add(tag);
            barPanel.Children.Add(overlay);
            Grid.SetColumn(barPanel, 2);
            grid.Children.Add(barPanel);

            var amount = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                TextAlignment = System.Windows.TextAlignment.Right,
                Margin = new Thickness(16, 0, 16, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            amount.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
            ContentFontScaleManager.ShareBaseline(amount);
            Grid.SetColumn(amount, 3);
            grid.Children.Add(amount);

            // Caption and job of the fixed button are set later by SetButton; the click handler
            // reads row.Action at click time.
            var button = new Button
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MinWidth = 80,
                Margin = new Thickness(0, 6, 0, 6),
            };
            button.SetResourceReference(StyleProperty, "ButtonNoMarginStyle");
            button.Click += MapButton_Click;

            // Offered next to the fixed button to start a finished pass again
            var repeatButton = new Button
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MinWidth = 80,
                Margin = new Thickness(0, 6, 8, 6),
                Visibility = Visibility.Collapsed,
            };
            repeatButton.SetResourceReference(StyleProperty, "ButtonNoMarginStyle");
            repeatButton.Content = Properties.Resources.Dup_None_SearchAgain;
            repeatButton.Click += MapRepeatButton_Click;

            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // Repeat sits left of the fixed button in a right-aligned panel, so while it is
            // collapsed the fixed button stays flush right.
            actions.Children.Add(repeatButton);
            actions.Children.Add(button);
            Grid.SetColumn(actions, 4);
            grid.Children.Add(actions);

            // A transparent rather than null background makes the whole row area hit-testable, so
            // the tooltip shows anywhere on the row and not only over drawn elements.
            var border = new Border { Child = grid, BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0), Background = Brushes.Transparent };
            border.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");
            MapRows.Children.Add(border);

            var row = new MapRow
            {
                Root = border,
                Name = text,
                Count = count,
                Bar = bar,
                Tag = tag,
                Percent = percent,
                Amount = amount,
                Button = button,
                RepeatButton = repeatButton,
                Kind = kind,
                Lens = lens,
                FillBrushKey = fillBrushKey,
                OnlyUnchanged = onlyUnchanged,
            };
            // The Tag back-reference lets MapButton_Click and MapRepeatButton_Click recover the
            // row from the sender.
            button.Tag = row;
            repeatButton.Tag = row;
            return row;
        }

        // ------------------------------------------------------------ content --

        /// <summary>
        /// Paints one bar as a single segment in the row color. A fraction below
        /// what the 1000000 share steps can show keeps a thin sliver instead of
        /// an empty bar.
        /// </summary>
        private static void ShowBar(MapRow row, double fraction, string amount, string brushKey = null)
        {
            // NaN or infinity becomes 0 and any other value is held to 0..1, so an odd ratio never
            // overfills the bar.
            fraction = double.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0;
            // The color is resolved from the row's resources; gray when missing
            Brush fill = row.Root.TryFindResource(brushKey ?? row.FillBrushKey) as Brush ?? Brushes.Gray;
            // Example: fraction 0.0000004 rounds to 0 shares, and Math.Max lifts it to 1 of
            // 1000000, a visible sliver; fraction 0.25 gives 250000; fraction 0 gives no segment
            // at all, an empty bar.
            var segments = fraction <= 0
                ? new List<StorageBar.Segment>()
                : new List<StorageBar.Segment> { new(row, Math.Max(1, (long)Math.Round(fraction * ShareScale)), fill, null) };
            ShowSegments(row, segments, ShareScale, amount);
        }

        private static void ShowSegments(
            MapRow row, IReadOnlyList<StorageBar.Segment> segments, long scale, string amount)
        {
            // Switches the row to bar mode: hides the tag and percent, draws the segments, and
            // shows the amount in semibold primary text, undoing the hint style ShowNoAmount sets.
            row.Tag.Visibility = Visibility.Collapsed;
            row.Bar.Visibility = Visibility.Visible;
            row.Percent.Visibility = Visibility.Collapsed;
            // Segments and scale must share one unit: ShowBar passes shares out of ShareScale,
            // while UpdateMap passes bytes against the folder's used bytes.
            row.Bar.SetSegments(segments, scale);
            row.Amount.Text = amount;
            row.Amount.FontWeight = FontWeights.SemiBold;
            row.Amount.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        }

        /// <summary>
        /// Breaks the files apart per category for the bars
        /// (<see cref="CategoryConverter" /> — same colors as everywhere else).
        /// </summary>
        private static List<StorageBar.Segment> CategorySegments(
            IEnumerable<(FileObject File, long Bytes)> files)
        {
            // Sums bytes per category type and keeps the first FileCategory seen for each type as
            // the source of its color and text. Files with zero or negative bytes are skipped, and
            // a file without a category counts as None.
            var byCategory =
                new Dictionary<FileCategory.CategoryType, (FileCategory File, long Bytes)>();
            foreach ((FileObject file, long bytes) in files)
            {
                if (bytes <= 0) continue;
                FileCategory category = file.Category ?? new FileCategory(FileCategory.CategoryType.None);
                // Example: A (Video, 3 GB), B (Video, 1 GB) and C (no category, 2 GB) give Video 4
                // GB and None 2 GB, which become the segments in that order, largest first.
                byCategory[category.Category] = byCategory.TryGetValue(category.Category, out var entry)
                    ? (entry.File, entry.Bytes + bytes)
                    : (category, bytes);
            }

            // Fallback for categories for which CategoryConverter returns no color; gray when
            // there is no application or no such resource.
            Brush none = Application.Current?.TryFindResource("CategoryNoneBrush") as Brush ?? Brushes.Gray;
            // Largest category first; each segment carries the category text, a colon and its size
            // from ConvertBytes.
            return byCategory.Values
                .OrderByDescending(entry => entry.Bytes)
                .Select(entry => new StorageBar.Segment(
                    entry.File,
                    entry.Bytes,
                    CategoryConverter.CategoryColor(entry.File) is { } color
                        ? ChartTheme.Fill(color, false)
                        : none,
                    CategoryConverter.CategoryText(entry.File, false)
                        + ": " + Converter.ConvertBytes(entry.Bytes, 2, false)))
                .ToList();
        }

        /// <summary>
        /// Creates a square image of the given size from a pack URI; Uniform stretch keeps the
        /// artwork's aspect ratio inside that box.
        /// </summary>
        internal static Image ArtworkImage(string uri, double size)
        {
            var image = new Image
            {
                Source = new BitmapImage(new Uri(uri)),
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // HighQuality scaling smooths the bitmap when it is drawn at a size other than its
            // own.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            return image;
        }

        /// <summary>
        /// Switches the row to tag mode, the counterpart of ShowSegments: the text replaces the bar
        /// and the amount shows a placeholder.
        /// </summary>
        private static void ShowTag(MapRow row, string text)
        {
            row.Tag.Text = text;
            row.Tag.Visibility = Visibility.Visible;
            row.Bar.Visibility = Visibility.Collapsed;
            row.Percent.Visibility = Visibility.Collapsed;
            ShowNoAmount(row);
        }

        /// <summary>
        /// The placeholder is drawn in normal weight and the hint color; ShowSegments restores
        /// semibold and the primary color.
        /// </summary>
        private static void ShowNoAmount(MapRow row)
        {
            row.Amount.Text = "–";
            row.Amount.FontWeight = FontWeights.Normal;
            row.Amount.SetResourceReference(TextBlock.ForegroundProperty, "TextHintBrush");
        }

        /// <summary>
        /// Sets caption and remembered action together, so the label always matches what
        /// MapButton_Click will do; Show and OpenLive both get the default Map_Show caption.
        /// </summary>
        private static void SetButton(MapRow row, MapAction action)
        {
            row.Button.Content = action switch
            {
                MapAction.Start => Properties.Resources.Map_Search,
                MapAction.Cancel => Properties.Resources.Result_Cancel,
                MapAction.Repeat => Properties.Resources.Dup_None_SearchAgain,
                MapAction.SystemCleaner => Properties.Resources.Map_SystemCleaner_Button,
                _ => Properties.Resources.Map_Show,
            };
            row.Action = action;
        }

        /// <summary>
        /// Null or empty text collapses the count so no gap trails the name; any other text makes
        /// it visible.
        /// </summary>
        private static void SetCount(MapRow row, string text)
        {
            row.Count.Text = text ?? string.Empty;
            row.Count.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Refreshes the intro and then the three map rows from the FileObject in DataContext. Bars
        /// are scaled to the folder's used bytes, the larger of size on disk and logical size,
        /// which stays 0 until the folder is analyzed and so keeps every share at 0 before that.
        /// </summary>
        private void UpdateMap()
        {
            // The intro is updated first and on its own, so it still follows the waiting analysis
            // when the rest returns early for a missing or non-FileObject context.
            UpdateIntro();

            if (DataContext is not FileObject place
                || _largestRow == null || _systemCleanerRow == null || _unchangedRow == null)
                return;

            // Example: 12 GB on disk and 10 GB logical give used = 12 GB; whichever of the two is
            // larger wins.
            long used = place.IsFolderAnalyzed
                ? Math.Max(place.FolderSizeOnDisk, place.FolderSize) : 0;

            // Share(3 GB) with used = 12 GB gives 0.25; with used = 0 it gives 0 instead of
            // dividing by zero.
            double Share(long bytes) => used > 0 ? (double)bytes / used : 0;

            // The scale caption stays blank until there is a total.
            MapScaleText.Text = used > 0
                ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Map_Scale, Converter.ConvertBytes(used, 2, true))
                : string.Empty;

            // The largest files in the analyzed folder
            List<FileObject> largestFiles =
                place.IsFolderAnalyzed && place.LargestFilesStats != null
                ? place.LargestFilesStats.ToList().OrderByDescending(file => file.Size).Take(MapLargestCount).ToList()
                : new List<FileObject>();
            // The count label appears only when there are files; null collapses it through
            // SetCount.
            SetCount(_largestRow, largestFiles.Count > 0
                ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Map_LargestFiles_Count, largestFiles.Count)
                : null);
            if (largestFiles.Count > 0)
            {
                // fileBytes sums only the files shown, at most MapLargestCount of them, not every
                // file in the folder; the bar draws their bytes against used, so 3 GB of such
                // files in a 12 GB folder fill a quarter.
                long fileBytes = largestFiles.Sum(file => file.Size);
                // Broken per category; without files the bar stays empty
                ShowSegments(
                    _largestRow,
                    CategorySegments(largestFiles.Select(file => (file, file.Size))),
                    used,
                    Converter.ConvertBytes(fileBytes, 2, true) ?? string.Empty);
            }
            else
            {
                // No files: an empty bar and a dash as amount.
                ShowBar(_largestRow, 0, "—");
            }

            // Always Show here; the row has no pass to start.
            SetButton(_largestRow, MapAction.Show);

            // Space unchanged for a long time (the two oldest file age buckets)
            IReadOnlyList<FileAgeStats> ageStats = place.IsFolderAnalyzed ? place.FileAgeStats : null;
            // A null list, as for a folder that is not analyzed, gives 0 through the
            // null-conditional and the ?? fallback; other buckets are ignored.
            long unchangedSize = ageStats?
                .Where(bucket => bucket.Bucket is FileAgeBucket.TwoToFiveYears
                    or FileAgeBucket.OverFiveYears)
                .Sum(bucket => bucket.SizeOnDisk) ?? 0;
            // Uses on-disk bytes of the old buckets against used, so 3 GB of such files in a 12 GB
            // folder fill a quarter of the bar. The amount is a dash only when there are no age
            // buckets at all; buckets that hold no old files show ConvertBytes of 0.
            ShowBar(_unchangedRow, Share(unchangedSize),
                ageStats is { Count: > 0 }
                    ? Converter.ConvertBytes(unchangedSize, 2, true) ?? string.Empty
                    : "—");
            SetButton(_unchangedRow, MapAction.Show);

            // The cleanup row ignores the folder; it depends only on whether a cleanup is
            // available.
            ShowSystemCleaner(_systemCleanerRow);
        }

        /// <summary>
        /// The row only shows when there is a cleanup to offer at all.
        /// </summary>
        private static void ShowSystemCleaner(MapRow row)
        {
            // When no cleanup is available the whole row collapses; its content is still set
            // either way.
            bool present = ToolHost.CanCleanUp;
            row.Root.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
            SetCount(row, null);
            ShowTag(row, Properties.Resources.Map_SystemCleaner_Tag);
            row.Root.ToolTip = Properties.Resources.Map_SystemCleaner_Text;
            // The row has no pass, so its repeat button stays hidden and RepeatPass would do
            // nothing for it.
            row.Pass = null;
            row.RepeatButton.Visibility = Visibility.Collapsed;
            row.Button.Visibility = Visibility.Visible;
            SetButton(row, MapAction.SystemCleaner);
        }

        // ------------------------------------------------------------ actions --

        private static void MapButton_Click(object sender, RoutedEventArgs e)
        {
            // Resolves the main content and the ContentPane hosting the clicked button, then acts
            // on the row's current Action; nothing happens when the content, the pane or the row
            // cannot be found.
            Content content = MainWindow.Instance?.DiskCommanderContent;
            ContentPane pane = ContentPane.Of(sender as DependencyObject);
            if (content == null || pane == null || sender is not Button { Tag: MapRow row })
                return;

            switch (row.Action)
            {
                case MapAction.SystemCleaner:
                    ToolHost.CleanUp();
                    break;
                // Start and Cancel need a pass kind; with Kind null their when clauses fail and
                // the click falls through to default, which opens the row's lens.
                case MapAction.Start when row.Kind is { } kind:
                    pane.StartPass(kind);
                    break;
                case MapAction.Cancel when row.Kind is { } discard:
                    // The pass is looked up in the registry by kind and by the location
                    // FreeUpSpace derives from the pane's folder; CancelResult receives whatever
                    // FindAbout returns.
                    content.CancelResult(MainWindow.Instance?.Results?.FindAbout(
                        discard, FreeUpSpace.LocationOf(discard, pane.Folder)));
                    break;
                case MapAction.Repeat:
                    RepeatPass(content, row);
                    break;
                case MapAction.OpenLive:
                    // Shows the live drive of the pane's free-up-space place when it has one;
                    // otherwise the click does nothing.
                    if (pane.FreeUpSpacePlace?.LiveDrive is { } drive)
                        pane.ShowFolderInResult(drive);
                    break;
                // Show on a LargestFiles row opens the largest files, passing OnlyUnchanged for
                // the unchanged row; Show on any other lens goes to default.
                case MapAction.Show when row.Lens == AnalysisLens.LargestFiles:
                    pane.ShowLargestFiles(row.OnlyUnchanged);
                    break;
                default:
                    // Also reached by Start or Cancel without a kind.
                    pane.ShowLens(row.Lens);
                    break;
            }
        }

        /// <summary>
        /// The button next to a finished pass: starts the same pass again.
        /// </summary>
        private static void MapRepeatButton_Click(object sender, RoutedEventArgs e)
        {
            Content content = MainWindow.Instance?.DiskCommanderContent;
            // Unlike MapButton_Click it needs no pane: a repeat only re-runs the stored pass.
            if (content == null || sender is not Button { Tag: MapRow row })
                return;

            RepeatPass(content, row);
        }

        /// <summary>
        /// Repeats the row's pass unless it is running, missing or gone from
        /// the result list.
        /// </summary>
        private static void RepeatPass(Content content, MapRow row)
        {
            // The membership check keeps a pass that has left the registry from running again
            // through a stale row.Pass; a finished pass still listed runs, while a running or null
            // one is ignored.
            if (row.Pass is { IsRunning: false } pass
                && (MainWindow.Instance?.Results?.Results.Contains(pass) ?? false))
                content.RunResult(pass);
        }

        /// <summary>
        /// The analysis waiting for its start on the analyzed folder, if any.
        /// </summary>
        private ResultPage WaitingAnalysis() =>
            DataContext is FileObject place
                && MainWindow.Instance?.Results?.FindAbout(ResultKind.Analysis, place) is { } analysis
                && FreeUpSpace.WaitsForStart(analysis, place)
                    ? analysis
                    : null;

        /// <summary>
        /// The intro above the map: shown while an analysis waits for its start,
        /// hidden otherwise.
        /// </summary>
        private void UpdateIntro()
        {
            // Recomputed on every call, so the intro disappears as soon as no analysis waits for
            // its start on the current folder.
            ResultPage waiting = WaitingAnalysis();
            if (waiting == null)
            {
                IntroPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Uses the waiting pass's own location, preferring its full path, then its name, then
            // empty when the location is null.
            FileObject place = waiting.Location;
            bool present = ToolHost.CanCleanUp;
            // The cleanup hint and button follow the same availability flag as the cleanup map
            // row.
            IntroCleanupText.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
            IntroStartText.Text = string.Format(
                CultureInfo.CurrentCulture,
                Properties.Resources.FreeUpSpaceIntro_StartFormat_Folder,
                !string.IsNullOrEmpty(place?.FullPath) ? place.FullPath : place?.Name ?? string.Empty);
            IntroCleanupButton.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
            IntroPanel.Visibility = Visibility.Visible;
        }

        private void IntroStartButton_Click(object sender, RoutedEventArgs e)
        {
            // The waiting pass is looked up again at click time instead of being cached, so the
            // click acts on the current registry state.
            if (WaitingAnalysis() is { } waiting)
                MainWindow.Instance?.DiskCommanderContent?.RunResult(waiting);
            // Refreshes the intro right away; a later State or IsWaiting change on the analysis
            // also queues a map repaint through Pass_PropertyChanged.
            UpdateIntro();
        }

        /// <summary>
        /// Same action as the cleanup map row's button.
        /// </summary>
        private void IntroCleanupButton_Click(object sender, RoutedEventArgs e) =>
            ToolHost.CleanUp();

        /// <summary>Shows the lens in the main content; quiet while there is none.</summary>
        private static void NavigateToLens(AnalysisLens lens) =>
            MainWindow.Instance?.DiskCommanderContent?.ShowLens(lens);

        /// <summary>
        /// Opens the lens in the main content; no pane is involved.
        /// </summary>
        private void UsedSpaceHeader_Click(object sender, RoutedEventArgs e) =>
            NavigateToLens(AnalysisLens.UsedSpace);

        /// <summary>
        /// Base hook for data context updates; it goes through UpdateData so the same context and
        /// visibility checks apply.
        /// </summary>
        public override void UpdateDataContext()
        {
            UpdateData();
        }

        /// <summary>
        /// Repaints map and tiles for a FileObject context while the control counts as visible; any
        /// other context leaves the display as it is.
        /// </summary>
        public void UpdateData()
        {
            if (DataContext is not FileObject)
                return;

            // Only repaint while the control is shown
            if (!IsControlVisibleForUpdate())
                return;

            UpdateMap();
            UpdateChartTiles();
        }

        /// <summary>
        /// Storage classes, the category chart and the live lists.
        /// </summary>
        private void UpdateChartTiles()
        {
            // Each tile reads DataContext on its own; the category chart receives null for a
            // non-FileObject context.
            UpdateStorageClasses();
            CategoryStorage.Update(DataContext as FileObject);
            UpdateLiveLists();
        }

        /// <summary>
        /// Repaints now when possible and queues another map repaint at background priority, behind
        /// binding and render work already queued, which also covers the case where UpdateData
        /// skipped the map.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateData();
            QueueMapUpdate();
        }

        /// <summary>
        /// Only a folder without disk statistics clears the display.
        /// </summary>
        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject) =>
            !newFileObject.HasDiskStatistics;

        /// <summary>
        /// Clearing here means repainting from the current context rather than blanking the
        /// controls. A hidden control with a FileObject context skips the work, while any other
        /// context repaints even while hidden.
        /// </summary>
        protected override void ClearVisualData()
        {
            if (DataContext is FileObject && !IsControlVisibleForUpdate())
                return;

            UpdateChartTiles();
            UpdateMap();
        }

        /// <summary>
        /// Repaints at background priority whenever one of the statistics the
        /// page shows changes, while the control is shown.
        /// </summary>
        protected override void OnFileObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The base handler runs for every property; only the listed statistics lead to a
            // repaint here.
            base.OnFileObjectPropertyChanged(sender, e);

            switch (e.PropertyName)
            {
                case nameof(FileObject.LargestFilesStats):
                case nameof(FileObject.FileAgeStats):
                case nameof(FileObject.FileCategoryStats):
                case nameof(FileObject.UsedSpaceStats):
                case nameof(FileObject.AnalysisDate):
                case nameof(FileObject.FileCount):
                case nameof(FileObject.FolderCount):
                case nameof(FileObject.IsScanRunningOrScheduled):
                    // A change while hidden is dropped; the repaint on IsVisibleChanged picks it
                    // up.
                    if (!IsControlVisibleForUpdate())
                        return;
                    // Background priority lets bursts of changes during a scan wait behind
                    // higher-priority work; each change still queues its own UpdateDataContext
                    // call.
                    Dispatcher.BeginInvoke(new System.Action(UpdateDataContext),
                        System.Windows.Threading.DispatcherPriority.Background);
                    break;
            }
        }

        // ------------------------------------------------------- live lists ---

        private readonly List<LiveFileRow> _liveFileRows = new();
        /// <summary>
        /// Pools filled on the first update and then reused; _liveLargestEmpty is created together
        /// with the file rows.
        /// </summary>
        private readonly List<LiveFolderRow> _liveFolderRows = new();
        private TextBlock _liveLargestEmpty;

        /// <summary>
        /// Per-folder scan state, chosen in UpdateLiveFolders and drawn by ShowLiveFolder as icon,
        /// tooltip and text colors.
        /// </summary>
        private enum LiveState { Waiting, Reading, Done, NotReadable }

        /// <summary>
        /// While the folder is being scanned and once it is analyzed: its top
        /// files and its biggest folders.
        /// </summary>
        private void UpdateLiveLists()
        {
            // live: a folder that is neither a file nor a sub-root, scanned or scheduled, with
            // running totals and largest-files stats present. done: the same kind of folder after
            // the scan, once analyzed. The two never hold together, because done requires !live.
            bool live = DataContext is FileObject place
                && place.IsScanRunningOrScheduled && !place.IsFile && !place.IsSubRoot
                && place.LiveScanTotals.HasValue && place.HasLargestFilesStats;
            bool done = !live && DataContext is FileObject finished
                && !finished.IsScanRunningOrScheduled && !finished.IsFile && !finished.IsSubRoot
                && finished.IsFolderAnalyzed;

            bool visible = live || done;

            // Both panels share one visibility; in neither state they collapse and the lists keep
            // their last content.
            LiveLargestPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            LiveFoldersPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

            // place2 binds the context again, because the pattern variables above are not
            // definitely assigned at this point.
            if (!visible || DataContext is not FileObject place2)
                return;

            LiveLargestHeader.Text = done
                ? Properties.Resources.Live_LargestFiles_HeaderDone
                : Properties.Resources.Live_LargestFiles_Header;
            UpdateLiveLargest(place2, done);
            UpdateLiveFolders(place2, done);
        }

        private void UpdateLiveLargest(FileObject place, bool finished)
        {
            // The first call creates LiveLargestCount hidden rows and then the empty-state text,
            // so that text sits below the rows in LiveLargestRows.
            if (_liveFileRows.Count == 0)
            {
                for (int index = 0; index < LiveLargestCount; index++)
                    _liveFileRows.Add(AddLiveFileRow(first: index == 0));

                _liveLargestEmpty = new TextBlock
                {
                    Text = Properties.Resources.Live_LargestFiles_None,
                    Margin = new Thickness(14, 4, 14, 8),
                };
                _liveLargestEmpty.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                _liveLargestEmpty.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
                LiveLargestRows.Children.Add(_liveLargestEmpty);
            }

            // Same largest-first sort as the map, capped at LiveLargestCount; null stats give an
            // empty list. Both states UpdateLiveLists passes satisfy the condition, since live
            // already requires HasLargestFilesStats.
            List<FileObject> files = finished || place.HasLargestFilesStats
                ? (place.LargestFilesStats?.ToList().OrderByDescending(file => file.Size).Take(LiveLargestCount).ToList()
                    ?? new List<FileObject>())
                : new List<FileObject>();

            // The empty text depends on the phase: DiskStatistics_CompilingStats_Title while a
            // finished folder's stats are still processing, Age_NoFiles once finished,
            // Live_LargestFiles_None during a scan.
            _liveLargestEmpty.Text = finished && place.IsLargestFilesStatsProcessing
                ? Properties.Resources.DiskStatistics_CompilingStats_Title
                : finished ? Properties.Resources.Age_NoFiles : Properties.Resources.Live_LargestFiles_None;

            // Rows past the file count are collapsed, so 4 files fill rows 0 to 3 and hide the
            // other 6.
            for (int index = 0; index < _liveFileRows.Count; index++)
            {
                LiveFileRow row = _liveFileRows[index];
                if (index >= files.Count)
                {
                    row.Root.Visibility = Visibility.Collapsed;
                    continue;
                }

                FileObject file = files[index];
                row.Root.Visibility = Visibility.Visible;
                row.Name.Text = file.Name ?? string.Empty;
                // The second line is the parent's full name; the tooltip carries the file's own
                // full name.
                row.Folder.Text = file.Parent?.FullName ?? string.Empty;
                row.Amount.Text = Converter.ConvertBytes(file.Size, 2, false) ?? string.Empty;
                row.Root.ToolTip = file.FullName;
            }

            // The empty text shows only when no row does.
            _liveLargestEmpty.Visibility = files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Sum and count cover only the shown files: ten files of 1 GB read as ConvertBytes of
            // 10 GB followed by CategoryUsage_InFiles formatted with 10.
            LiveLargestSum.Text = files.Count > 0
                ? Converter.ConvertBytes(files.Sum(file => file.Size), 2, false)
                + " " + string.Format(CultureInfo.CurrentCulture, Properties.Resources.CategoryUsage_InFiles, files.Count.ToString("N0", CultureInfo.CurrentCulture))
                : string.Empty;
        }

        private LiveFileRow AddLiveFileRow(bool first)
        {
            // Two-line row: name over parent folder in the star column, amount on the right
            // spanning both lines; added to LiveLargestRows hidden until UpdateLiveLargest fills
            // it. The caller adds it to the pool, unlike AddLiveFolderRow.
            var grid = new Grid { Margin = new Thickness(14, 5, 14, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Ellipsis trimming keeps long names from widening the row and pushing the amount out.
            var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            name.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
            grid.Children.Add(name);

            var folder = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            folder.SetResourceReference(TextBlock.FontSizeProperty, "ContentSmallTextFontSize");
            folder.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            Grid.SetRow(folder, 1);
            grid.Children.Add(folder);

            var amount = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            amount.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
            Grid.SetColumn(amount, 1);
            Grid.SetRowSpan(amount, 2);
            grid.Children.Add(amount);

            var border = new Border { Child = grid, BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0), Visibility = Visibility.Collapsed };
            border.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");
            LiveLargestRows.Children.Add(border);

            return new LiveFileRow { Root = border, Name = name, Folder = folder, Amount = amount };
        }

        private void UpdateLiveFolders(FileObject place, bool finished)
        {
            // folder is the context's full name, used in the header, as parent line of the
            // own-files row and as fallback name for that row.
            string folder = place.FullName;
            LiveFoldersHeader.Text = string.Format(
                CultureInfo.CurrentCulture, Properties.Resources.Live_Folders_Header, folder);

            // Null means the child listing could not be read this time; the rows then keep what
            // they showed before.
            List<FileObject> folders = TopFolders(place, finished);
            if (folders == null) return;

            // The pool is built only once a listing was read; AddLiveFolderRow adds each row to
            // _liveFolderRows itself.
            if (_liveFolderRows.Count == 0)
            {
                for (int index = 0; index < LiveFolderCount; index++)
                    AddLiveFolderRow(first: index == 0);
            }

            // The folder's own files take a bar in the same scale as the folders
            List<(FileObject File, long Bytes)> entries = folders
                .Select(folder => (File: folder, Bytes: Math.Max(0, folder.FolderSizeOnDisk)))
                .Prepend((null, Math.Max(0, place.FolderSizeOnDiskWithoutSubfolders)))
                .OrderByDescending(entry => entry.Bytes)
                .Take(LiveFolderCount)
                .ToList();

            // entries ranks the child folders together with one extra entry whose File is null,
            // standing for the folder's own files, and keeps the largest LiveFolderCount;
            // hiddenCount counts folders that did not make the cut. Example: 12 folders with the
            // own-files entry among the 10 kept gives 12 − 9 = 3 hidden.
            int hiddenCount = folders.Count - entries.Count(entry => entry.File != null);
            // The more line is shown only during a scan and only when folders were cut off.
            LiveFoldersMore.Text = !finished && hiddenCount > 0
                ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Live_Folders_More,
                    hiddenCount.ToString("N0", CultureInfo.CurrentCulture))
                : string.Empty;
            LiveFoldersMore.Visibility = LiveFoldersMore.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The scale: finished by the folder's own total, running by the
            // volume's used space — never below the largest entry
            long scaleBase = finished
                ? Math.Max(place.FolderSizeOnDisk, place.FolderSize)
                : place.IsVolume ? FileObject.GetUsedSpaceSize(place) : 0;
            // entries always holds at least the own-files entry, so Max never sees an empty list,
            // and lifting the scale to the largest entry keeps every fraction at most 1. Example:
            // while scanning a folder that is not a volume, scaleBase is 0, so the largest entry
            // fills its bar and the others are drawn relative to it.
            long scale = Math.Max(scaleBase, entries.Max(entry => entry.Bytes));
            // Only a real base gets a scale caption; a scale taken from the largest entry alone
            // stays unlabeled.
            LiveFoldersScale.Text = scaleBase > 0
                ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Map_Scale, Converter.ConvertBytes(scaleBase, 2, true))
                : string.Empty;

            // The folder's own files count as done once any child folder is at
            // work or done, or once they have bytes
            bool anyWork = folders.Any(folder => folder.IsScanInProgress || folder.IsFolderAnalyzed);

            // Same pooling as the file rows: rows beyond the entries are collapsed.
            for (int index = 0; index < _liveFolderRows.Count; index++)
            {
                LiveFolderRow row = _liveFolderRows[index];
                if (index >= entries.Count)
                {
                    row.Root.Visibility = Visibility.Collapsed;
                    continue;
                }

                var (child, bytes) = entries[index];
                row.Root.Visibility = Visibility.Visible;
                // The null entry is the own-files row, named from the folder's name or, without
                // one, its full name.
                row.Name.Text = child != null
                    ? child.Name ?? string.Empty
                    : string.Format(
                        CultureInfo.CurrentCulture, Properties.Resources.Live_Folders_OwnFiles, place.Name ?? folder);
                row.Folder.Text = child?.Parent?.FullName ?? folder;

                // For a child the order is unreadable, then analyzed, then scanning, else waiting.
                // The own-files entry counts as done once any child is scanning or analyzed or
                // once it has bytes, and as reading before that.
                LiveState state = child is { } child2
                    ? !child2.IsAccessible ? LiveState.NotReadable
                        : child2.IsFolderAnalyzed ? LiveState.Done
                        : child2.IsScanInProgress ? LiveState.Reading
                        : LiveState.Waiting
                    : anyWork || bytes > 0 ? LiveState.Done : LiveState.Reading;
                ShowLiveFolder(row, bytes, scale, state, finished);
            }
        }

        /// <summary>
        /// The folder's child folders by name. Null while the listing cannot
        /// be read.
        /// </summary>
        private static List<FileObject> TopFolders(FileObject place, bool finished)
        {
            // During a scan, while HasChildren is false, an empty list comes back without reading
            // Children; once finished the listing is always read.
            if (!finished && !place.HasChildren) return new List<FileObject>();

            FileObject[] children;
            // InvalidOperationException, as raised when a collection changes during enumeration,
            // and ArgumentException make the method return null, so the caller skips this round
            // and keeps its rows.
            try { children = place.Children?.ToArray() ?? Array.Empty<FileObject>(); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { return null; }

            // Reparse points only count when they are cloud objects
            return children
                .Where(child => child != null && child.IsFolder && (!child.IsReparsePoint || child.IsCloudObject))
                .OrderBy(child => child.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static void ShowLiveFolder(LiveFolderRow row, long bytes, long scale, LiveState state, bool finished)
        {
            // The bar is two star columns, fraction and 1 − fraction of the track: 3 GB on a 12 GB
            // scale gives 0.25* and 0.75*, a quarter-width fill.
            double fraction = scale > 0 ? Math.Clamp((double)bytes / scale, 0, 1) : 0;
            row.FillColumn.Width = new GridLength(fraction, GridUnitType.Star);
            row.RestColumn.Width = new GridLength(1 - fraction, GridUnitType.Star);
            // A minimum of 3 units keeps any folder with bytes visible however small its share; an
            // empty one gets no fill.
            row.FillColumn.MinWidth = bytes > 0 ? 3 : 0;
            // A dash replaces the size only for a waiting or unreadable folder with no bytes
            // counted; a done or reading folder with 0 shows its formatted 0.
            row.Amount.Text = (state is LiveState.Waiting or LiveState.NotReadable) && bytes == 0
                ? "–"
                : Converter.ConvertBytes(bytes, 2, false) ?? string.Empty;

            // Each state sets icon, tooltip and text colors together, so a reused row does not
            // keep the look of its previous state.
            switch (state)
            {
                case LiveState.Done:
                    // After the scan a done row shows no icon and no tooltip; the check only marks
                    // progress while scanning.
                    row.State.Text = finished ? string.Empty : "\uE73E"; // check
                    row.State.SetResourceReference(TextBlock.ForegroundProperty, "StatusSuccessBrush");
                    row.Root.ToolTip = finished ? null : Properties.Resources.Live_Folder_Done;
                    row.Name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                    row.Amount.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                    break;
                case LiveState.Reading:
                    row.State.Text = "\uE895"; // sync
                    row.State.SetResourceReference(TextBlock.ForegroundProperty, "StatusRunningBrush");
                    row.Root.ToolTip = Properties.Resources.Live_Folder_Reading;
                    row.Name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                    row.Amount.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                    break;
                case LiveState.NotReadable:
                    row.State.Text = "\uE72E"; // lock
                    row.State.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                    row.Root.ToolTip = Properties.Resources.Live_Folder_NotReadable;
                    row.Name.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                    row.Amount.SetResourceReference(TextBlock.ForegroundProperty, "TextHintBrush");
                    break;
                // LiveState.Waiting: no icon, hint colors and the not-read tooltip.
                default:
                    row.State.Text = string.Empty;
                    row.Root.ToolTip = Properties.Resources.CategoryUsage_NotRead;
                    row.Name.SetResourceReference(TextBlock.ForegroundProperty, "TextHintBrush");
                    row.Amount.SetResourceReference(TextBlock.ForegroundProperty, "TextHintBrush");
                    break;
            }
        }

        private LiveFolderRow AddLiveFolderRow(bool first)
        {
            // Four columns: labels, bar track, amount and state icon; the shared size groups line
            // up the label and amount columns across the rows within a shared size scope.
            var grid = new Grid { Margin = new Thickness(14, 5, 14, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "LiveName", MinWidth = 120 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 60 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "LiveAmount", MinWidth = 70 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });

            // MaxWidth caps the label column, so long names trim with an ellipsis instead of
            // squeezing the bar.
            var labels = new StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
                MaxWidth = 220,
            };
            var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            name.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
            var folder = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            folder.SetResourceReference(TextBlock.FontSizeProperty, "ContentSmallTextFontSize");
            folder.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            labels.Children.Add(name);
            labels.Children.Add(folder);
            grid.Children.Add(labels);

            // Bar: a fill column proportional to the share, then the rest.
            var fill = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            // The track starts with no fill; ShowLiveFolder rewrites both widths and the fill's
            // MinWidth on every update.
            var rest = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            var track = new Grid();
            track.ColumnDefinitions.Add(fill);
            track.ColumnDefinitions.Add(rest);
            // The bar has no column set, so it sits in column 0, the fill column, and its width
            // follows FillColumn.
            var bar = new Border { CornerRadius = new CornerRadius(4) };
            bar.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            track.Children.Add(bar);

            // The outline gives the track its height, its rounded ends and the color of the empty
            // part.
            var outline = new Border { Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = System.Windows.VerticalAlignment.Center, Child = track };
            outline.SetResourceReference(Border.BackgroundProperty, "SurfacePressedBrush");
            Grid.SetColumn(outline, 1);
            grid.Children.Add(outline);

            var amount = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(14, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            amount.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
            Grid.SetColumn(amount, 2);
            grid.Children.Add(amount);

            // A symbol font, so the glyph codes set in ShowLiveFolder render as icons.
            var state = new TextBlock
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            Grid.SetColumn(state, 3);
            grid.Children.Add(state);

            var border = new Border { Child = grid, BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0), Background = Brushes.Transparent, Visibility = Visibility.Collapsed };
            border.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");
            LiveFolderRows.Children.Add(border);

            // Added to the pool here, unlike the file rows.
            var row = new LiveFolderRow { Root = border, Name = name, FillColumn = fill, RestColumn = rest, Amount = amount, State = state, Folder = folder };
            _liveFolderRows.Add(row);
            return row;
        }

        /// <summary>
        /// Handles to one pooled file row; only texts, tooltip and visibility change after
        /// creation.
        /// </summary>
        private sealed class LiveFileRow
        {
            public required Border Root { get; init; }
            public required TextBlock Name { get; init; }
            public required TextBlock Folder { get; init; }
            public required TextBlock Amount { get; init; }
        }

        /// <summary>
        /// Handles to one pooled folder row, including the two bar columns whose star widths carry
        /// the share.
        /// </summary>
        private sealed class LiveFolderRow
        {
            public required Border Root { get; init; }
            public required TextBlock Name { get; init; }
            public required TextBlock Folder { get; init; }
            public required ColumnDefinition FillColumn { get; init; }
            public required ColumnDefinition RestColumn { get; init; }
            public required TextBlock Amount { get; init; }
            public required TextBlock State { get; init; }
        }

        /// <summary>Opens the result view with the largest files listed.</summary>
        private void LiveLargestShowAll_Click(object sender, RoutedEventArgs e) =>
            NavigateToLens(AnalysisLens.LargestFiles);

        /// <summary>Opens the result view with the largest folders listed.</summary>
        private void LiveFoldersShowAll_Click(object sender, RoutedEventArgs e) =>
            NavigateToLens(AnalysisLens.LargestFolders);

        // -------------------------------------------------- storage classes ---

        /// <summary>
        /// One row per remote storage class of the shown folder; the panel is
        /// hidden while there is none.
        /// </summary>
        private void UpdateStorageClasses()
        {
            // Rows are rebuilt from scratch on every call, unlike the pooled live rows, so old
            // rows are cleared before the empty check.
            IReadOnlyList<StorageClassShare> shares = (DataContext as FileObject)?.RemoteStorageClassBreakdown();
            StorageClassRows.Children.Clear();
            if (shares == null || shares.Count == 0)
            {
                StorageClassPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Each bar is its share of the summed bytes: 6 GB and 2 GB give 0.75 and 0.25, and a
            // total of 0 or less draws every bar empty.
            long total = shares.Sum(share => share.Bytes);
            foreach (StorageClassShare share in shares)
                StorageClassRows.Children.Add(StorageClassRow(share, total <= 0 ? 0 : (double)share.Bytes / total));
            StorageClassPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds one storage-class row: name, bar, amount and file-count text; fraction is used as
        /// two star weights, so it must lie in 0..1 as UpdateStorageClasses computes it.
        /// </summary>
        private static Grid StorageClassRow(StorageClassShare share, double fraction)
        {
            var grid = new Grid
            {
                MinHeight = 32,
                Margin = new Thickness(14, 0, 14, 0),
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "ClassName", MinWidth = 222 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "ClassAmount", MinWidth = 90 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "ClassFiles", MinWidth = 96 });
            ContentFontScaleManager.ShareBaseline(grid);

            var name = new TextBlock
            {
                Text = share.Name,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(6, 0, 16, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            name.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
            grid.Children.Add(name);

            // Archived classes take the subtle color
            var track = new Grid();
            // fraction and 1 − fraction split the track as in ShowLiveFolder, but with no minimum
            // width for tiny shares.
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
            var bar = new Border { CornerRadius = new CornerRadius(4) };
            bar.SetResourceReference(Border.BackgroundProperty, share.Archived > 0 ? "TextSubtleBrush" : "AccentBrush");
            track.Children.Add(bar);

            var outline = new Border { Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = System.Windows.VerticalAlignment.Center, Child = track };
            outline.SetResourceReference(Border.BackgroundProperty, "SurfacePressedBrush");
            Grid.SetColumn(outline, 1);
            grid.Children.Add(outline);

            // The amount uses DuplicatesWizardVM's byte formatter, not Converter.ConvertBytes as
            // the other sections do.
            var amount = new TextBlock
            {
                Text = DuplicatesWizardVM.FormatBytesText(share.Bytes),
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(16, 0, 16, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            amount.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
            Grid.SetColumn(amount, 2);
            grid.Children.Add(amount);

            string filesText = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Map_StorageClass_Files,
                share.Files.ToString("N0", CultureInfo.CurrentCulture));
            // The archived count is appended after a middle dot only when non-zero.
            if (share.Archived > 0)
                filesText = filesText + " · " + string.Format(CultureInfo.CurrentCulture, Properties.Resources.Map_StorageClass_Archived,
                    share.Archived.ToString("N0", CultureInfo.CurrentCulture));

            var files = new TextBlock
            {
                Text = filesText,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            files.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            files.SetResourceReference(TextBlock.FontSizeProperty, "ContentSmallTextFontSize");
            Grid.SetColumn(files, 3);
            grid.Children.Add(files);

            return grid;
        }

        // --------------------------------------------------------- map rows ---

        /// <summary>
        /// One map line: icon, name and count, a tag or the share bar, the
        /// amount and a button. <see cref="Action"/> switches the job the row
        /// offers.
        /// </summary>
        private sealed class MapRow
        {
            /// <summary>
            /// Outer border; its visibility hides the whole row and it carries the row tooltip.
            /// </summary>
            public required Border Root { get; init; }
            public required TextBlock Name { get; init; }
            public required TextBlock Count { get; init; }
            public required StorageBar Bar { get; init; }
            public required TextBlock Tag { get; init; }
            /// <summary>
            /// Collapsed by both ShowSegments and ShowTag.
            /// </summary>
            public required TextBlock Percent { get; init; }
            public required TextBlock Amount { get; init; }
            public required Button Button { get; init; }
            public required Button RepeatButton { get; init; }
            /// <summary>The pass result behind the row — null when there is none.</summary>
            public ResultPage Pass { get; set; }
            /// <summary>The pass kind the row starts or cancels — null when there is none.</summary>
            public ResultKind? Kind { get; init; }
            /// <summary>
            /// Opened by the Show action and by the default branch of MapButton_Click.
            /// </summary>
            public required AnalysisLens Lens { get; init; }
            /// <summary>The resource key of the row color.</summary>
            public required string FillBrushKey { get; init; }
            /// <summary>Shows only the files unchanged for a long time.</summary>
            public bool OnlyUnchanged { get; init; }
            /// <summary>What the fixed button offers right now.</summary>
            public MapAction Action { get; set; }
        }

        /// <summary>What the fixed row button offers at the moment.</summary>
        private enum MapAction { Start, Show, Cancel, Repeat, OpenLive, SystemCleaner }
    }
}
