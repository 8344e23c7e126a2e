/*
 * Shows a folder's disk usage per file category as a bar chart and, unless Compact is set, as a
 * table, and opens a search for a category's files when a bar is clicked or a row is
 * double-clicked. UpdateData reads FileCategoryStats from the FileObject data context, converts
 * every size to one unit chosen from the largest value, and builds chart items and table rows in
 * the same loop, so both views skip the same categories. A rebuild follows a change of Compact, a
 * data-context update, a colour-scheme toggle, or a change of FileCategoryStats on the observed
 * object; the last is queued on the dispatcher at background priority.
 */
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.Charts.Core;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.LibEngine.Search;
using MelsaRa.Shared.Lib.UI.Converter;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.DiskCommander.WinApp.Properties;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts
{
    /// <summary>
    /// Zeigt die <see cref="FileObject.FileCategoryStats"/> des Ordners als <see cref="BarChart"/>
    /// und als Tabelle.
    /// </summary>
    public partial class CategoryBarChartControl : BaseControl
    {
        /// <summary>
        /// Immutable row for the table; the size is formatted once here rather than in the binding.
        /// </summary>
        public sealed class CategoryTableRow
        {
            public CategoryTableRow(FileCategory category, Color color, string name, long fileCount, long sizeOnDisk, double percentageOfTotal)
            {
                Category = category;
                Color = color;
                var brush = new SolidColorBrush(color);
                // A frozen brush can no longer change, so WPF skips change tracking for it and it
                // can be shared across threads.
                brush.Freeze();
                Brush = brush;
                Name = name;
                FileCount = fileCount;
                // ConvertBytes may yield null, so the fallback keeps the cell bound to an empty
                // string instead.
                PrettySize = Converter.ConvertBytes(sizeOnDisk, 2, false) ?? string.Empty;
                PercentageOfTotal = percentageOfTotal;
            }

            public FileCategory Category { get; }
            public Color Color { get; }
            public Brush Brush { get; }
            public string Name { get; }
            public long FileCount { get; }
            public string PrettySize { get; }
            public double PercentageOfTotal { get; }
        }

        public static readonly DependencyProperty CompactProperty =
            DependencyProperty.Register(nameof(Compact), typeof(bool), typeof(CategoryBarChartControl),
                new FrameworkPropertyMetadata(false, OnCompactChanged));

        /// <summary>
        /// Rebuilding on change is what fills or clears the table when the view switches between
        /// compact and full.
        /// </summary>
        private static void OnCompactChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            (target as CategoryBarChartControl)?.UpdateData();
        }

        public bool Compact
        {
            get => (bool)GetValue(CompactProperty);
            set => SetValue(CompactProperty, value);
        }

        public CategoryBarChartControl()
        {
            InitializeComponent();

            // Tag holds the FileCategory set in UpdateData; any other tag becomes null through the
            // cast, and ShowFilesOf ignores it.
            CategoryChart.ItemClicked += (_, item) => ShowFilesOf(item.Tag as FileCategory);
        }

        /// <summary>
        /// Blendet die Dateien der Kategorie im Suchbereich des Inhalts ein.
        /// </summary>
        private void ShowFilesOf(FileCategory? category)
        {
            if (category == null)
                return;

            // Keys containing a space are quoted so the query keeps them as one term: a key "a b"
            // gives category:"a b".
            var key = SearchCategoryFilter.KeyOf(category);
            MainWindow.Instance?.DiskCommanderContent
                .ShowSearch("category:" + (key.Contains(' ') ? "\"" + key + "\"" : key), false);
        }

        /// <summary>
        /// Doppelklick auf eine Zeile: die Dateien der Kategorie einblenden.
        /// </summary>
        private void CategoryTable_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source)
                return;

            // ContainerFromElement walks up from the clicked element to its row, so double-clicks
            // on headers or empty space find no row and stay unhandled.
            if (ItemsControl.ContainerFromElement(CategoryTable, source) is DataGridRow { Item: CategoryTableRow row })
            {
                e.Handled = true;
                ShowFilesOf(row.Category);
            }
        }

        public void UpdateData()
        {
            if (DataContext is not FileObject fileObject)
                return;

            if (!IsControlVisibleForUpdate())
                return;

            var categoryStatistic = fileObject.FileCategoryStats;

            // Hidden keeps the chart's layout space while the table is emptied.
            if (categoryStatistic == null || categoryStatistic.Count == 0)
            {
                CategoryChart.Visibility = Visibility.Hidden;
                CategoryTable.ItemsSource = null;
                return;
            }

            CategoryChart.Visibility = Visibility.Visible;

            var maxSizeOnDisk = categoryStatistic.Max(p => p.SizeOnDisk);
            // The total includes categories skipped below, so the shown percentages can add up to
            // less than 100.
            var totalSizeOnDisk = categoryStatistic.Sum(p => p.SizeOnDisk);

            // Werte laufen auf gemeinsamer Skala (MB/GB/TB...), waehlt die Skala nach dem groessten Wert.
            var scale = Converter.GetScaleAndText(maxSizeOnDisk);
            // If scale.Key is 3, the divisor is 1024^3, and 5,368,709,120 bytes become 5.00.
            var divisor = System.Math.Pow(1024, scale.Key);

            var items = new List<BarChartItem>();
            var rows = new List<CategoryTableRow>(categoryStatistic.Count);

            // Ascending order feeds the chart smallest first; the table is reversed later to list
            // the largest first.
            foreach (var fileCategoryStats in categoryStatistic.OrderBy(p => p.SizeOnDisk))
            {
                if (fileCategoryStats.Category == null)
                    continue;

                var color = CategoryConverter.CategoryColor(fileCategoryStats.Category);

                // A category without a colour is left out of both the chart and the table.
                if (color == null)
                    continue;

                var barChartValue = fileCategoryStats.SizeOnDisk / divisor;
                var barChartText = barChartValue.ToString("0.00", CultureInfo.CurrentUICulture) + " " + scale.Value;

                var name = CategoryConverter.CategoryText(fileCategoryStats.Category, fileCategoryStats.IsCloud);

                items.Add(new BarChartItem(name, barChartValue, ChartTheme.Fill(color.Value, fileCategoryStats.IsCloud), barChartText,
                    fileCategoryStats.Category));

                // A zero total, for example when every size is 0, gives 0 instead of dividing by
                // zero.
                var percentageOfTotal = totalSizeOnDisk > 0 ? fileCategoryStats.SizeOnDisk * 100.0 / totalSizeOnDisk : 0;

                rows.Add(new CategoryTableRow(fileCategoryStats.Category, color.Value, name, fileCategoryStats.Count,
                    fileCategoryStats.SizeOnDisk, percentageOfTotal));
            }

            CategoryChart.SetItems(items, string.Format(Properties.Resources.CategoryBarChartControl_YAxis, scale.Value));

            // The chart is still filled in compact mode; only the table is dropped.
            if (Compact)
            {
                // Kompakte Ansicht: nur das Diagramm, ohne Tabelle.
                CategoryTable.ItemsSource = null;
                return;
            }

            // Reverse gives the table a descending order by size.
            rows.Reverse();
            CategoryTable.ItemsSource = rows;
        }

        public override void UpdateDataContext()
        {
            if (DataContext == null || DataContext is not FileObject)
                return;

            UpdateData();
        }

        /// <summary>
        /// Nur leeren, wenn das neue Objekt noch keine Kategorie-Statistik mitbringt.
        /// </summary>
        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // When the new object already has statistics, the old visuals stay until UpdateData
            // replaces them.
            return !newFileObject.HasFileCategoryStats;
        }

        protected override void ClearVisualData()
        {
            CategoryChart.Visibility = Visibility.Hidden;
            CategoryChart.SetItems(null, null);
            CategoryTable.ItemsSource = null;
        }

        /// <summary>
        /// Beim Wechsel des Farbschemas neu anzeigen.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The callback rebuilds the chart so the colours from ChartTheme and CategoryConverter
            // are read again for the new scheme.
            MainWindow.AddToggleResourceShemeCallback(UpdateDataContext);
        }

        protected override void OnFileObjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);

            if (e.PropertyName == nameof(FileObject.FileCategoryStats))
            {
                // Nicht sichtbare Controls ueberspringen.
                if (!IsControlVisibleForUpdate())
                    return;

                // Background priority runs the rebuild after pending higher-priority work, outside
                // the property-change call.
                Dispatcher.BeginInvoke(UpdateDataContext, System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }
}
