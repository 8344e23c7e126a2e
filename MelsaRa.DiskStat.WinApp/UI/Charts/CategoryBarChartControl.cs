/*
 * Draws a horizontal OxyPlot bar chart of disk usage per file category for the FileObject in
 * DataContext. UpdateData builds a whole new PlotModel on each call. It converts byte sizes to one
 * unit chosen from the largest entry, adds a colored bar for each category that has a color, and
 * adds matching axis labels and a unit caption. Rebuilds come from the Compact property, a data
 * context change, a FileCategoryStats property change and a resource scheme toggle. When there are
 * no stats, the chart is hidden instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Logic.Statistics;
using MelsaRa.DiskStat.WinApp.Main;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.DiskStat.WinApp.UI.MainControls;
using MelsaRa.Shared.Lib.UI.Converter;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace MelsaRa.DiskStat.WinApp.UI.Charts
{
    public partial class CategoryBarChartControl : BaseControl
    {
        /// <summary>
        /// Compact switches the plot to the compact font size. It defaults to false, and any change
        /// rebuilds the chart through OnCompactChanged.
        /// </summary>
        public static readonly DependencyProperty CompactProperty = DependencyProperty.Register(
            nameof(Compact),
            typeof(bool),
            typeof(CategoryBarChartControl),
            new FrameworkPropertyMetadata(false, OnCompactChanged));

        private static void OnCompactChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            if (target is CategoryBarChartControl ctrl)
            {
                ctrl.UpdateData();
            }
        }

        public bool Compact
        {
            get { return (bool)GetValue(CompactProperty); }
            set { SetValue(CompactProperty, value); }
        }

        public CategoryBarChartControl()
        {
            InitializeComponent();
        }

        public void UpdateData()
        {
            // Nothing is drawn unless DataContext is a FileObject and IsControlVisibleForUpdate
            // allows the update.
            if (!(DataContext is FileObject))
            {
                return;
            }
            if (!IsControlVisibleForUpdate())
            {
                return;
            }

            var fileObject = (DataContext as FileObject);
            var categoryStats = fileObject.FileCategoryStats;
            // A null or empty list hides the chart before Max is called, because Max throws on an
            // empty sequence.
            if (categoryStats == null || categoryStats.Count == 0)
            {
                CategoryChart.Visibility = Visibility.Hidden;
                return;
            }
            CategoryChart.Visibility = Visibility.Visible;

            // All bars share one unit chosen from the largest SizeOnDisk. The factor is 1024
            // raised to the returned key, so a key of 2 gives 1,048,576. The returned text is
            // appended to the bar labels and the caption.
            var max = categoryStats.Max(p => p.SizeOnDisk);
            var scale = Converter.GetScaleAndText(max, 0);
            var factor = Math.Pow(1024, scale.Key);

            var labels = new List<string>();
            // Create a plot model
            var pm = new PlotModel
            {
                Background = OxyColors.Transparent,
                TextColor = ChartHelpers.TextColor,
                PlotAreaBorderColor = ChartHelpers.LineColor,
                DefaultFont = SharedConfig.DefaultFont,
                DefaultFontSize = Compact ? SharedConfig.DefaultFontSizeCompact : SharedConfig.DefaultFontSize
            };

            var series1 = new BarSeries
            {
                StrokeColor = ChartHelpers.GridColor,
                StrokeThickness = 1,
                LabelFormatString = "{0:0.00} " + scale.Value,
                LabelPlacement = LabelPlacement.Outside,
                TextColor = ChartHelpers.TextColor,
                Selectable = false,
            };

            // Items are added in ascending size order, and entries without a category or without a
            // CategoryConverter color get no bar. Cloud entries are drawn at alpha 128, half as
            // opaque as local ones at 255.
            foreach (var item in categoryStats.OrderBy(p => p.SizeOnDisk))
            {
                if (item.Category != null)
                {
                    var color = CategoryConverter.CategoryColor(item.Category);
                    if (color.HasValue)
                    {
                        var bi = new BarItem
                        {
                            Value = item.SizeOnDisk / factor,
                            Color = OxyColor.FromArgb(
                                item.IsCloud ? (byte)128 : (byte)255,
                                color.Value.R,
                                color.Value.G,
                                color.Value.B),
                        };
                        series1.Items.Add(bi);
                    }
                }
            }

            // max is reused as the axis end in scaled units, with 25% headroom rounded up. For
            // example, 3,000,000 bytes with a factor of 1,048,576 gives 3,750,000 / 1,048,576 ≈
            // 3.58, so the axis ends at 4 and the longest bar reaches at most 80% of it.
            max = (long)Math.Ceiling((max * 1.25) / factor);
            pm.Series.Add(series1);
            // Labels come from the same ascending sort and skip entries with no category. The
            // category axis shows them in list order, and CategoryText is also passed IsCloud.
            foreach (var item in categoryStats.OrderBy(p => p.SizeOnDisk))
            {
                if (item.Category != null)
                {
                    labels.Add(CategoryConverter.CategoryText(item.Category, item.IsCloud));
                }
            }

            var categoryAxis = new CategoryAxis
            {
                Position = AxisPosition.Left,
                MajorGridlineThickness = 0,
                MinorTicklineColor = ChartHelpers.LineColor,
                TicklineColor = ChartHelpers.LineColor,
                TextColor = ChartHelpers.LineColor,
                AxislineColor = ChartHelpers.LineColor,
                ItemsSource = labels,
                MajorGridlineColor = ChartHelpers.LineColor
            };
            var valueAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                MajorGridlineColor = ChartHelpers.LineColor,
                MinorTicklineColor = ChartHelpers.LineColor,
                TicklineColor = ChartHelpers.LineColor,
                TextColor = ChartHelpers.LineColor,
                AxislineColor = ChartHelpers.LineColor,
                MinimumPadding = 0,
                Maximum = max
            };
            // The unit caption sits in the middle of the value axis at category position 0.
            // Because max is a long here, max / 2 drops any half, so 5 gives 2.
            var textAnnotation1 = new TextAnnotation()
            {
                Text = string.Format(Properties.Resources.CategoryBarChartControl_YAxis, scale.Value),
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                TextPosition = new DataPoint(max / 2, 0),
                StrokeThickness = 0
            };

            pm.Axes.Add(categoryAxis);
            pm.Axes.Add(valueAxis);
            pm.Annotations.Add(textAnnotation1);

            // UnbindAll removes the controller's mouse and keyboard bindings, so the chart cannot
            // be panned or zoomed. The new model replaces the old one rather than being edited.
            CategoryChart.ActualController.UnbindAll();
            CategoryChart.Model = pm;
        }

        public override void UpdateDataContext()
        {
            // Only a FileObject context is redrawn; a null or other context leaves the current
            // chart as it is.
            if (DataContext == null)
            {
                return;
            }
            if (!(DataContext is FileObject))
            {
                return;
            }

            UpdateData();
        }

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // Returns true when the new FileObject reports no category stats.
            return !newFileObject.HasFileCategoryStats;
        }

        protected override void ClearVisualData()
        {
            // Hides the chart and drops its model, so nothing of the previous FileObject stays on
            // screen.
            CategoryChart.Visibility = Visibility.Hidden;
            CategoryChart.Model = null;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Registers a MainWindow callback that rebuilds the chart when the resource scheme is
            // toggled, so the ChartHelpers colors are read again.
            MainWindow.AddToggleResourceShemeCallback(new System.Action(() =>
            {
                UpdateDataContext();
            }));
        }

        protected override void OnFileObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);

            // Only a FileCategoryStats change triggers a rebuild, and only while
            // IsControlVisibleForUpdate holds. The rebuild is queued on the dispatcher at
            // Background priority, so it runs on the UI thread after pending higher-priority work
            // instead of inside the notification.
            if (e.PropertyName == "FileCategoryStats")
            {
                if (!IsControlVisibleForUpdate())
                {
                    return;
                }
                Dispatcher.BeginInvoke(new System.Action(UpdateDataContext), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }
}
