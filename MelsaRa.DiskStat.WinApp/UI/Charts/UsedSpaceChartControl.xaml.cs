/*
 * Draws a volume's used disk space over time as an area chart, with a forecast of when the volume
 * will be full. UpdateData takes the volume or sub-root of the FileObject in DataContext and sums
 * each UsedSpaceStats snapshot. It scales the sums to one unit chosen from the drive total size,
 * then builds a new OxyPlot model with the history, the forecast and lines for total and used
 * size. Extrapolate fits the last 60 days, read through GetValueForDate, and steps forward one day
 * at a time. Changes to Compact, colour-scheme toggles and UsedSpaceStats property changes all
 * rebuild the whole model.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.Logic.Extrapolation;
using MelsaRa.DiskStat.WinApp.Main;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Converter;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Converter = MelsaRa.Shared.Lib.UI.Converter.Converter;
using MelsaRa.DiskStat.WinApp.Logic.Statistics;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using PlotView = OxyPlot.Wpf.PlotView;
using OxyPlot.Annotations;
using MelsaRa.DiskStat.WinApp.Properties;

namespace MelsaRa.DiskStat.WinApp.UI.Charts
{
    /// <summary>
    /// Interaction logic for UsedSpaceChartControl.xaml
    /// </summary>
    public partial class UsedSpaceChartControl : MainControls.BaseControl
    {
        /// <summary>
        /// Compact lowers the chart font size and hides the forecast text panel; any change
        /// rebuilds the chart at once.
        /// </summary>
        public static readonly DependencyProperty CompactProperty =
            DependencyProperty.Register(nameof(Compact), typeof(bool), typeof(UsedSpaceChartControl),
                new FrameworkPropertyMetadata(false, OnCompactChanged));

        private static void OnCompactChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            (target as UsedSpaceChartControl)?.UpdateData();
        }

        public bool Compact
        {
            get => (bool)GetValue(CompactProperty);
            set => SetValue(CompactProperty, value);
        }

        /// <summary>
        /// Holds what Extrapolate hands back to UpdateData: the forecast area series, the status
        /// sentence and the panel severity.
        /// </summary>
        private class ExtrapolationResult
        {
            public AreaSeries? ExtrapolatedSeries { get; set; }
            public string? AnnotationText { get; set; }
            public InfoPanelStatus Status { get; set; }
        }

        public UsedSpaceChartControl()
        {
            InitializeComponent();
        }

        public void UpdateData()
        {
            if (DataContext is not FileObject) return;

            // The chart always shows the volume or sub-root, not the selected item, so any file
            // under the same root gives the same chart.
            var root = (DataContext as FileObject)?.GetVolumeOrSubRoot;
            if (root == null) return;

            var stats = root.UsedSpaceStats;
            if (stats == null) return;

            long driveTotalSize = root.DriveTotalSize;
            long driveUsedSpace = root.DriveUsedSpace;

            // conv.Key is used as a power of 1024 and conv.Value as the unit text in the Y axis
            // title. For example, a key of 3 divides every byte count by 1024^3.
            var conv = Converter.GetScaleAndText(driveTotalSize);
            double scaleDivider = Math.Pow(1024d, conv.Key);

            if (scaleDivider == 0) return;

            // Calculate usedSpace statistics vector
            long usedSpace = 0;
            List<double> values = new List<double>();
            List<DataPoint> dataPoints = new List<DataPoint>();

            // usedSpace is reset for each entry, so each point is the total of SizeOnDisk over that
            // entry's categories. values and dataPoints keep the same index as stats,
            // which GetValueForDate relies on.
            foreach (var fileCategoryStats in stats)
            {
                usedSpace = 0;
                foreach (var fileCategoryStat in fileCategoryStats.FileCategoryStatsList)
                {
                    usedSpace += fileCategoryStat.SizeOnDisk;
                }
                values.Add(usedSpace / scaleDivider);
                dataPoints.Add(new DataPoint(DateTimeAxis.ToDouble(fileCategoryStats.CreationDate), usedSpace / scaleDivider));
            }

            var plotModel = new PlotModel()
            {
                Background = OxyColors.Transparent,
                TextColor = ChartHelpers.TextColor,
                PlotAreaBorderColor = ChartHelpers.LineColor,
                DefaultFont = SharedConfig.DefaultFont,
                DefaultFontSize = Compact ? SharedConfig.DefaultFontSizeCompact : SharedConfig.DefaultFontSize
            };

            double minTime = 0;
            double maxTime = 0;

            if (dataPoints.Count > 0)
            {
                var series = new AreaSeries { Color = ChartHelpers.UsedSpaceFillColor, TextColor = ChartHelpers.TextColor };
                series.Points.AddRange(dataPoints);
                plotModel.Series.Add(series);

                // Both stay 0 when there are no snapshots. The horizontal lines then start and end
                // at 0 unless a forecast extends maxTime.
                minTime = dataPoints.First().X;
                maxTime = dataPoints.Last().X;
            }

            // Multiplying by 1.0005 moves the label a small step to the right of the first sample,
            // so it doesn't sit on the axis. With no samples the X position stays 0.
            DataPoint driveTotalSizeTextPosition = new DataPoint(minTime * 1.0005, (driveTotalSize / scaleDivider));

            // Extrapolating the usedSpace to determine when the volume will be full
            var extrapolationResult = Extrapolate(stats, values, driveTotalSize / scaleDivider);

            // An empty forecast is left out. This happens when the maximum number of days setting
            // is 0 or below. In that case maxTime keeps the last real sample.
            if (extrapolationResult != null && extrapolationResult.ExtrapolatedSeries != null && extrapolationResult.ExtrapolatedSeries.Points.Count > 0)
            {
                plotModel.Series.Add(extrapolationResult.ExtrapolatedSeries);
                // Extending maxTime makes the capacity lines reach the end of the forecast as well
                // as the history.
                maxTime = extrapolationResult.ExtrapolatedSeries.Points.Last().X;
            }

            if (Compact == true)
            {
                ExtrapolatedAnnotation.Visibility = Visibility.Collapsed;
            }
            else if (extrapolationResult?.AnnotationText != null)
            {
                ExtrapolatedAnnotation.Visibility = Visibility.Visible;
                // The panel shows the status as one line, so any line breaks in the resource
                // string are turned into spaces.
                ExtrapolatedAnnotation.Text = extrapolationResult.AnnotationText.Replace(Environment.NewLine, " ");
                ExtrapolatedAnnotation.Status = extrapolationResult.Status;
            }

            // Ensure the vectors have a minimum difference so they will not overlap so much.
            double heightRange = (driveTotalSize * 1.1) / scaleDivider;
            // heightRange matches the Y axis maximum (110% of total size), and labels are kept at
            // least 5% of it apart. Example: total 500 and used 490 in the chosen unit give a
            // range of 550 and a minimum distance of 27.5. The gap of 10 is too small, so the used
            // label moves to 472.5.
            double minDistance = heightRange * 0.05;

            double driveTotalSizeYPos = driveTotalSize / scaleDivider;
            double driveUsedSizeYPos = driveUsedSpace / scaleDivider;

            // Difference is too small (space is filled up)?
            if (driveUsedSpace > 0 && driveTotalSize > 0 && Math.Abs(driveTotalSizeYPos - driveUsedSizeYPos) < minDistance)
            {
                // Only the label position moves; the dashed used-space line still lies at the real
                // value.
                driveUsedSizeYPos = driveTotalSizeYPos - minDistance;
            }

            // Show Drive Total Size annotation
            if (driveTotalSize > 0)
            {
                // Solid line at full capacity with its label aligned by its bottom edge; the
                // used-space label below is aligned by its top, so the two labels spread apart.
                var lineAnnotation = new LineAnnotation
                {
                    Color = ChartHelpers.HorizontalLineColor,
                    LineStyle = LineStyle.Solid,
                    MinimumX = minTime,
                    MaximumX = maxTime,
                    Y = driveTotalSize / scaleDivider,
                    Type = LineAnnotationType.Horizontal,
                    Text = Properties.Resources.UsedSpaceChartControl_DriveTotalSize,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom,
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                    TextPosition = driveTotalSizeTextPosition
                };
                plotModel.Annotations.Add(lineAnnotation);
            }

            if (driveUsedSpace > 0)
            {
                var lineAnnotation = new LineAnnotation
                {
                    Color = ChartHelpers.HorizontalLineColor,
                    LineStyle = LineStyle.Dash,
                    MinimumX = minTime,
                    MaximumX = maxTime,
                    Y = driveUsedSpace / scaleDivider,
                    Type = LineAnnotationType.Horizontal,
                    Text = Properties.Resources.UsedSpaceChartControl_DriveUsedSize,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                    TextPosition = new DataPoint(minTime * 1.0005, driveUsedSizeYPos)
                };
                plotModel.Annotations.Add(lineAnnotation);
            }

            var yAxis = new LinearAxis
            {
                Title = string.Format(Properties.Resources.UsedSpaceChartControl_YAxis, conv.Value),
                Position = AxisPosition.Left,
                MajorGridlineColor = ChartHelpers.LineColor,
                MinorTicklineColor = ChartHelpers.LineColor,
                TicklineColor = ChartHelpers.LineColor,
                TextColor = ChartHelpers.LineColor,
                AxislineColor = ChartHelpers.LineColor,
                MinimumPadding = 0,
                MaximumPadding = 0,
                Maximum = (driveTotalSize * 1.1) / scaleDivider
            };

            var xAxis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                MajorGridlineColor = ChartHelpers.LineColor,
                MinorTicklineColor = ChartHelpers.LineColor,
                TicklineColor = ChartHelpers.LineColor,
                TextColor = ChartHelpers.LineColor,
                AxislineColor = ChartHelpers.LineColor,
                MinimumPadding = 0,
                MaximumPadding = 0
            };

            plotModel.Axes.Add(yAxis);
            plotModel.Axes.Add(xAxis);

            // Removing every controller binding turns off mouse and keyboard pan and zoom, so the
            // chart can't be moved away from the computed ranges.
            UsedSpaceChart.ActualController.UnbindAll();
            UsedSpaceChart.Model = plotModel;
        }

        private ExtrapolationResult? Extrapolate(List<UsedSpaceStats> usedSpaceStats, List<double> values, double maxValue)
        {
            if (usedSpaceStats.Count == 0)
            {
                return null;
            }

            // calibrationList holds cnt pairs laid out flat as x0,y0,x1,y1,…; x is the day index
            // 0..59.
            int cnt = 60; // Over how many days should we calibrate?
            double[] calibrationList = new double[2 * cnt];
            long maxDaysIntoFuture = SharedConfig.UserSettings.MaxDaysToExtrapolateStorageUsage;

            DateTime lastDate = usedSpaceStats[usedSpaceStats.Count - 1].CreationDate;
            // The calibration window covers the 60 days ending one day before the newest snapshot.
            // Each day takes the value in force on that date, so gaps between snapshots hold the
            // last known value.
            DateTime firstDate = lastDate.AddDays(-cnt);

            // pairs of 2 doubles for x and y
            for (int i = 0; i < cnt; i++)
            {
                calibrationList[2 * i] = i;
                calibrationList[2 * i + 1] = GetValueForDate(usedSpaceStats, values, firstDate.AddDays(i));
            }

            // Extrapolate
            DateTime firstDateExtra = usedSpaceStats[usedSpaceStats.Count - 1].CreationDate;
            List<DataPoint> extrapolationDataPoints = new List<DataPoint>();
            bool limitFound = false;
            string? status = null;

            for (int day = 0; day < maxDaysIntoFuture; day++)
            {
                // calibrationList[2 * (cnt - 1)] is the last calibration x (59). Day 0 is
                // therefore evaluated at x = 59, day 1 at x = 60, and so on. Each result is
                // plotted at the newest snapshot date plus day.
                double extrapolatedValue = Extrapolation.calculateLinearRegression(calibrationList, calibrationList[2 * (cnt - 1)] + day);
                DateTime currentDate = firstDateExtra.AddDays(day);

                extrapolationDataPoints.Add(new DataPoint(DateTimeAxis.ToDouble(currentDate), extrapolatedValue));

                // The first day that reaches capacity is still added as a point before the loop
                // stops. The forecast area therefore ends on or just above the capacity line.
                if (extrapolatedValue >= maxValue)
                {
                    status = string.Format(Properties.Resources.UsedSpaceChartControl_CapacityReached_Text, currentDate.ToString("D", System.Globalization.CultureInfo.CurrentCulture));
                    limitFound = true;
                    break;
                }
            }

            if (!limitFound)
            {
                // This date is counted from the current clock, not from the newest snapshot used
                // for the plotted forecast.
                DateTime limitDate = DateTime.Now.AddDays(maxDaysIntoFuture);
                status = string.Format(Properties.Resources.UsedSpaceChartControl_CapacityLimitInTheFuture_Text, limitDate.ToString("D", System.Globalization.CultureInfo.CurrentCulture), maxDaysIntoFuture);
            }

            var series = new AreaSeries { Color = ChartHelpers.ExtrapolatedFillColor, TextColor = ChartHelpers.TextColor };
            series.Points.AddRange(extrapolationDataPoints);

            return new ExtrapolationResult
            {
                ExtrapolatedSeries = series,
                AnnotationText = status,
                Status = limitFound ? InfoPanelStatus.Warning : InfoPanelStatus.Information
            };
        }

        /// <summary>
        /// Returns the value of the newest snapshot dated on or before the given date. This assumes
        /// usedSpaceStats is in ascending CreationDate order and that values has the same indexes.
        /// Example: snapshots on days 0, 5 and 9 with values 10, 20 and 25. Day 7 skips index 2
        /// (diff −2) and returns 20 from index 1. Any date before day 5 falls through to values[0].
        /// </summary>
        private double GetValueForDate(List<UsedSpaceStats> usedSpaceStats, List<double> values, DateTime date)
        {
            // The loop stops before index 0, so index 0 is the fallback for every earlier date,
            // including dates before the first snapshot.
            for (int i = usedSpaceStats.Count - 1; i > 0; i--)
            {
                double diff = (date - usedSpaceStats[i].CreationDate).TotalDays;
                if (diff >= 0)
                {
                    return values[i];
                }
            }

            return values[0];
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Chart colours come from ChartHelpers, so a scheme toggle rebuilds the model to pick
            // up the new colours.
            MainWindow.AddToggleResourceShemeCallback(() =>
            {
                UpdateDataContext();
            });
        }

        public override void UpdateDataContext()
        {
            if (this.DataContext == null)
                return;

            if (this.DataContext is not FileObject)
                return;

            UpdateData();
        }

        /// <summary>
        /// The old chart is cleared when the new item has no root or its root has no used-space
        /// statistics, so a stale chart from another volume isn't shown.
        /// </summary>
        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            var root = newFileObject.GetVolumeOrSubRoot;
            return root == null || !root.HasUsedSpaceStats;
        }

        protected override void ClearVisualData()
        {
            UsedSpaceChart.Model = null;
        }

        protected override void OnFileObjectPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);

            if (e.PropertyName == "UsedSpaceStats")
            {
                if (!IsControlVisibleForUpdate())
                    return;

                // The rebuild is queued on the control's dispatcher at Background priority. It
                // runs on the UI thread after more urgent work, and it re-checks DataContext when
                // it runs.
                Dispatcher.BeginInvoke(new Action(() => UpdateDataContext()), DispatcherPriority.Background);
            }
        }
    }
}
