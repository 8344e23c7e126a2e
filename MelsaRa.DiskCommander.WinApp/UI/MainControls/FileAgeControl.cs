/*
 * Shows how much disk space of the current folder falls into each file-age bucket, as a fixed
 * table of proportional bars with size, file count and a show button per bucket, plus three
 * summary cards. The constructor builds every card and row once and keeps references to their
 * changeable parts. UpdateData later only rewrites widths, texts and enabled states from the
 * FileObject in DataContext. Updates come from Loaded, from the base class through
 * UpdateDataContext, and from property changes of the folder object, which are queued on the
 * dispatcher at Background priority. While no finished statistics exist, the whole profile is
 * hidden rather than left showing older numbers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelsaRa.DiskCommander.WinApp.UI.Charts;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    public partial class FileAgeControl : BaseControl
    {
        /// <summary>
        /// Buckets counted as old: their bars get the subdued brush instead of the accent brush,
        /// and their sizes are added up for the third summary card.
        /// </summary>
        private static readonly FileAgeBucket[] OldBuckets = { FileAgeBucket.TwoToFiveYears, FileAgeBucket.OverFiveYears };

        /// <summary>
        /// Holds the parts of one data row that UpdateData changes, so rows never have to be
        /// rebuilt or searched for in the visual tree.
        /// </summary>
        private sealed class AgeRow
        {
            public required FileAgeBucket Bucket { get; init; }
            /// <summary>
            /// FillColumn and RestColumn split the bar track by star weights that add up to one, so
            /// FillColumn's weight is the filled fraction of the track.
            /// </summary>
            public required ColumnDefinition FillColumn { get; init; }
            public required ColumnDefinition RestColumn { get; init; }
            public required Border Fill { get; init; }
            public required TextBlock Amount { get; init; }
            public required TextBlock Count { get; init; }
            /// <summary>
            /// The button opens the largest files of this row's bucket and is enabled only while
            /// the bucket holds at least one file.
            /// </summary>
            public required Button Show { get; init; }
        }

        private readonly List<AgeRow> _rows = new List<AgeRow>();
        /// <summary>
        /// Index 0 holds the recent card, 1 the largest-bucket card and 2 the old card, as assigned
        /// in UpdateData; both arrays are filled in parallel by BuildSummaryCards.
        /// </summary>
        private readonly TextBlock[] _summaryValues = new TextBlock[3];
        private readonly TextBlock[] _summaryTexts = new TextBlock[3];

        public FileAgeControl()
        {
            // InitializeComponent must run first, because both builders add children to
            // SummaryCards and AgeRows, which come from the XAML.
            InitializeComponent();
            BuildSummaryCards();
            BuildRows();
        }

        /// <summary>
        /// Builds the three summary cards, each a value above a short description.
        /// </summary>
        private void BuildSummaryCards()
        {
            // Creates exactly three cards to match the array sizes; their texts stay empty until
            // the first successful update.
            for (int i = 0; i < 3; i++)
            {
                TextBlock valueText = new TextBlock { FontWeight = FontWeights.SemiBold };
                valueText.SetResourceReference(TextBlock.FontSizeProperty, "ContentHeadlineFontSize");

                TextBlock labelText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0d, 2d, 0d, 0d) };
                labelText.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
                labelText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

                StackPanel inner = new StackPanel();
                inner.Children.Add(valueText);
                inner.Children.Add(labelText);

                Border card = new Border { Child = inner, Padding = new Thickness(14d, 10d, 14d, 12d) };
                card.SetResourceReference(FrameworkElement.StyleProperty, "AgeCard");
                SummaryCards.Children.Add(card);

                _summaryValues[i] = valueText;
                _summaryTexts[i] = labelText;
            }
        }

        /// <summary>
        /// Builds the fixed table of age buckets in code: a header row and one
        /// row per bucket. The proportions, amounts and counts are assigned
        /// on every update.
        /// </summary>
        private void BuildRows()
        {
            Grid headerGrid = NewRowGrid(30d);
            AddCell(headerGrid, 0, Properties.Resources.Age_Column_LastChanged, true);
            AddCell(headerGrid, 2, Properties.Resources.FileTypeUsage_Column_Size, true).HorizontalAlignment = HorizontalAlignment.Right;
            AddCell(headerGrid, 3, Properties.Resources.FileTypeUsage_Column_FileCount, true).HorizontalAlignment = HorizontalAlignment.Right;

            Border headerBorder = new Border { Child = headerGrid, BorderThickness = new Thickness(0d) };
            headerBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceAltBrush");
            AgeRows.Children.Add(headerBorder);

            // Creates one row per entry of FileAgeChartControl.Buckets, in that order; the same
            // order decides ties when UpdateData picks the largest bucket.
            foreach (FileAgeBucket bucket in FileAgeChartControl.Buckets)
            {
                Grid grid = NewRowGrid(44d);
                AddCell(grid, 0, FileAgeChartControl.LabelOf(bucket), false).FontWeight = FontWeights.SemiBold;

                // The fill starts at zero weight and the rest takes the whole track until the
                // first update assigns real weights.
                ColumnDefinition fillColumn = new ColumnDefinition { Width = new GridLength(0d, GridUnitType.Star) };
                ColumnDefinition restColumn = new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) };
                Grid track = new Grid();
                track.ColumnDefinitions.Add(fillColumn);
                track.ColumnDefinitions.Add(restColumn);

                Border fill = new Border { CornerRadius = new CornerRadius(4d) };
                fill.SetResourceReference(Border.BackgroundProperty, OldBuckets.Contains(bucket) ? "TextSubtleBrush" : "AccentBrush");
                track.Children.Add(fill);

                // The bar's own background is the empty part of the track; the fill is drawn on
                // top of it in the track's first column.
                Border bar = new Border { Height = 8d, CornerRadius = new CornerRadius(4d), Child = track, VerticalAlignment = VerticalAlignment.Center };
                bar.SetResourceReference(Border.BackgroundProperty, "SurfacePressedBrush");
                Grid.SetColumn(bar, 1);
                grid.Children.Add(bar);

                TextBlock amount = AddCell(grid, 2, string.Empty, false);
                amount.FontWeight = FontWeights.SemiBold;
                amount.HorizontalAlignment = HorizontalAlignment.Right;

                TextBlock count = AddCell(grid, 3, string.Empty, true);
                count.HorizontalAlignment = HorizontalAlignment.Right;

                Button show = new Button { Content = Properties.Resources.Map_Show, MinWidth = 80d, Margin = new Thickness(0d, 6d, 0d, 6d), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                show.SetResourceReference(FrameworkElement.StyleProperty, "ButtonNoMarginStyle");
                // The lambda captures this row's bucket; if no ContentPane is found for the
                // control, the click does nothing.
                show.Click += (_, _) => Main.ContentPane.Of(this)?.ShowLargestFiles(bucket);
                Grid.SetColumn(show, 4);
                grid.Children.Add(show);

                Border rowBorder = new Border { Child = grid, BorderThickness = new Thickness(0d, 1d, 0d, 0d) };
                rowBorder.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");
                AgeRows.Children.Add(rowBorder);

                _rows.Add(new AgeRow
                {
                    Bucket = bucket,
                    FillColumn = fillColumn,
                    RestColumn = restColumn,
                    Fill = fill,
                    Amount = amount,
                    Count = count,
                    Show = show
                });
            }
        }

        /// <summary>
        /// A row grid. The name, size, file count and action columns are
        /// shared between the header and the data rows, so the numbers line up
        /// under their header.
        /// </summary>
        private static Grid NewRowGrid(double minHeight)
        {
            Grid grid = new Grid { MinHeight = minHeight, Margin = new Thickness(14d, 0d, 14d, 0d) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "AgeName", MinWidth = 160d });
            // Column 1 is the only star column, so the bar gets whatever width the four
            // auto-sized, shared columns leave over.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star), MinWidth = 120d });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "AgeAmount", MinWidth = 90d });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "AgeCount", MinWidth = 100d });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "AgeAction", MinWidth = 96d });
            return grid;
        }

        private static TextBlock AddCell(Grid grid, int column, string text, bool muted)
        {
            // Column 0 gets its gap on the right and every other column on the left, giving 16
            // units between neighbouring text cells.
            TextBlock cell = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = column == 0 ? new Thickness(0d, 0d, 16d, 0d) : new Thickness(16d, 0d, 0d, 0d) };
            cell.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
            cell.SetResourceReference(TextBlock.ForegroundProperty, muted ? "TextMutedBrush" : "TextPrimaryBrush");
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
            return cell;
        }

        public void UpdateData()
        {
            // Returns without touching anything when DataContext isn't a FileObject or the base
            // check reports the control as not visible for an update, so the last shown state
            // stays.
            if (DataContext is not FileObject folderObject || !IsControlVisibleForUpdate())
            {
                return;
            }

            // A folder that isn't analyzed yet, or whose scan is running or scheduled, shows
            // neither status nor profile.
            if (!folderObject.IsFolderAnalyzed || folderObject.IsScanRunningOrScheduled)
            {
                ShowNothing();
                return;
            }

            List<FileAgeStats>? buckets = folderObject.FileAgeStats;
            if (folderObject.IsFileAgeStatsProcessing || buckets is null)
            {
                // Still loaded or recalculated - clear instead of showing old or partially built data.
                ShowNothing();
                return;
            }

            // Each bucket may appear only once in the list, since ToDictionary throws on a
            // duplicate key; a bucket missing from the list counts as zero bytes and zero files.
            Dictionary<FileAgeBucket, FileAgeStats> byBucket = buckets.ToDictionary(bucket => bucket.Bucket);
            long Bytes(FileAgeBucket bucket) => byBucket.TryGetValue(bucket, out FileAgeStats? stats) ? stats.SizeOnDisk : 0L;

            long total = buckets.Sum(bucket => bucket.SizeOnDisk);
            // A total of zero, including an empty list, shows the no-files message instead of a
            // table of empty bars.
            if (total <= 0L)
            {
                ShowStatus(Properties.Resources.Age_NoFiles);
                return;
            }

            // Bars are scaled against the largest of the bucket total and the folder's two size
            // figures, so each shows its bucket's share of the whole folder. Example: buckets
            // totalling 600 MB in a folder of 1000 MB on disk give a scale of 1000 MB, and a 250
            // MB bucket fills a quarter of its track.
            long scale = Math.Max(total, Math.Max(folderObject.FolderSizeOnDisk, folderObject.FolderSize));
            CultureInfo culture = CultureInfo.CurrentCulture;

            // Fixed table - only the numbers change between updates.
            ScaleText.Text = string.Format(culture, Properties.Resources.Map_Scale, Converter.ConvertBytes(scale, 2, true));

            foreach (AgeRow row in _rows)
            {
                long bytes = Bytes(row.Bucket);
                long fileCount = byBucket.TryGetValue(row.Bucket, out FileAgeStats? stats) ? stats.Count : 0L;

                // Clamp keeps the weights between zero and one; scale is positive here because it
                // is at least total. In the example above, a proportion of 0.25 gives star weights
                // of 0.25 and 0.75.
                double proportion = Math.Clamp((double)bytes / scale, 0d, 1d);
                row.FillColumn.Width = new GridLength(proportion, GridUnitType.Star);
                row.RestColumn.Width = new GridLength(1d - proportion, GridUnitType.Star);
                // Any bucket with bytes keeps a sliver at least 3 units wide so tiny shares stay
                // visible, while an empty bucket shows no fill at all.
                row.FillColumn.MinWidth = bytes > 0L ? 3d : 0d;

                row.Amount.Text = Converter.ConvertBytes(bytes, 2, false) ?? string.Empty;
                row.Count.Text = fileCount.ToString("N0", culture);
                row.Show.IsEnabled = fileCount > 0L;
            }

            // OrderByDescending is stable, so among buckets of equal size the one listed first
            // wins.
            FileAgeBucket largest = _rows.Select(row => row.Bucket).OrderByDescending(Bytes).First();

            // The recent card adds the last-7-days and last-30-days buckets together.
            SetSummary(0, Bytes(FileAgeBucket.Last7Days) + Bytes(FileAgeBucket.Last30Days), Properties.Resources.Age_Summary_Recent);
            SetSummary(1, Bytes(largest), string.Format(culture, Properties.Resources.Age_Summary_Largest, FileAgeChartControl.LabelOf(largest)));
            SetSummary(2, OldBuckets.Sum(Bytes), Properties.Resources.Age_Summary_Old);

            // Only a complete update makes the profile visible again after ShowNothing or
            // ShowStatus has hidden it.
            StatusText.Visibility = Visibility.Collapsed;
            ProfileArea.Visibility = Visibility.Visible;
        }

        private void SetSummary(int index, long bytes, string text)
        {
            _summaryValues[index].Text = Converter.ConvertBytes(bytes, 2, false) ?? string.Empty;
            _summaryTexts[index].Text = text;
        }

        /// <summary>
        /// Hides both the status text and the profile while data is missing or being rebuilt.
        /// </summary>
        private void ShowNothing()
        {
            StatusText.Visibility = Visibility.Collapsed;
            ProfileArea.Visibility = Visibility.Collapsed;
        }

        private void ShowStatus(string text)
        {
            StatusText.Text = text;
            StatusText.Visibility = Visibility.Visible;
            ProfileArea.Visibility = Visibility.Collapsed;
        }

        public override void UpdateDataContext()
        {
            UpdateData();
        }

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // Clears the display when the new folder has no age statistics, so the previous
            // folder's figures aren't shown for it.
            return newFileObject.HasFileAgeStats == false;
        }

        protected override void ClearVisualData()
        {
            ShowNothing();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateData();
        }

        protected override void OnFileObjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);

            // Only these four properties affect what UpdateData shows; all other changes are left
            // to the base handler.
            if (e.PropertyName == nameof(FileObject.FileAgeStats)
                || e.PropertyName == nameof(FileObject.IsFileAgeStatsProcessing)
                || e.PropertyName == nameof(FileObject.IsScanRunningOrScheduled)
                || e.PropertyName == nameof(FileObject.AnalysisDate))
            {
                if (IsControlVisibleForUpdate() == false)
                {
                    return;
                }

                // The update is queued at Background priority instead of running inline, so it
                // reads the folder's state after higher-priority dispatcher work has finished.
                Dispatcher.BeginInvoke(UpdateDataContext, System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }
}
