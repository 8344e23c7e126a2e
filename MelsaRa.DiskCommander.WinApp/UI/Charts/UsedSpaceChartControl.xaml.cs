/*
 * Plots a volume's used-space history as a time series, adds a dashed linear forecast, and marks
 * drive total and used size as reference lines, all scaled to one unit chosen from the drive
 * total. UpdateData reads the volume or sub-root of the data-context item and turns its
 * UsedSpaceStats entries into points. It passes them to Extrapolate, which fits a line over the
 * last 60 days and walks forward until capacity or a configured day limit. Redraws follow
 * data-context updates, theme toggles, changes of Compact and changes of UsedSpaceStats.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Extrapolation;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.Charts.Core;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Converter;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts
{
    public partial class UsedSpaceChartControl : BaseControl
    {
        // Compact mode hides the ExtrapolatedAnnotation.
        public static readonly DependencyProperty CompactProperty =
            DependencyProperty.Register(nameof(Compact), typeof(bool), typeof(UsedSpaceChartControl),
                new FrameworkPropertyMetadata(false, OnCompactChanged));

        /// <summary>
        /// Any change of Compact redraws at once, so the annotation is collapsed or filled again.
        /// </summary>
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
        /// Carries the forecast points, the annotation text and its status from Extrapolate back to
        /// UpdateData.
        /// </summary>
        private class ExtrapolationResult
        {
            public List<TimePoint> ExtrapolatedPoints { get; set; }
            public string AnnotationText { get; set; }
            public InfoPanelStatus Status { get; set; }
        }

        public UsedSpaceChartControl()
        {
            InitializeComponent();
        }

        public void UpdateData()
        {
            if (!(DataContext is FileObject))
            {
                return;
            }

            FileObject fileObject = DataContext as FileObject;
            FileObject fileObjectRoot = fileObject?.GetVolumeOrSubRoot;

            if (fileObjectRoot == null)
            {
                return;
            }

            List<UsedSpaceStats> usedSpaceStats = fileObjectRoot.UsedSpaceStats;

            if (usedSpaceStats == null)
            {
                return;
            }

            long maxValueBytes = fileObjectRoot.DriveTotalSize;
            long usedSpaceBytes = fileObjectRoot.DriveUsedSpace;

            KeyValuePair<long, string> scaleAndText = Converter.GetScaleAndText(maxValueBytes, 0);
            // The scale key from the drive total is used as a power of 1024, and every chart value
            // is divided by it. The paired text becomes part of the axis title.
            double div = Math.Pow(1024, scaleAndText.Key);

            if (div == 0)
            {
                return;
            }

            long sum = 0;
            List<double> values = new();
            List<TimePoint> points = new();

            // values and points get one entry per UsedSpaceStats item in list order, so index i in
            // values belongs to usedSpaceStats[i], which GetValueForDate relies on.
            foreach (UsedSpaceStats usedSpaceStat in usedSpaceStats)
            {
                foreach (FileCategoryStats fileCategoryStats in usedSpaceStat.FileCategoryStatsList)
                {
                    sum += fileCategoryStats.SizeOnDisk;
                }
                values.Add(sum / div);
                points.Add(new TimePoint(usedSpaceStat.CreationDate, sum / div));
            }

            var seriesList = new List<TimeSeries>();
            if (points.Count > 0)
            {
                seriesList.Add(new TimeSeries(points, ChartTheme.UsedSpaceBrush));
            }

            // Capacity is passed in the same scaled unit as the values, so the forecast can be
            // compared with it directly.
            ExtrapolationResult extrapolationResult = Extrapolate(usedSpaceStats, values, maxValueBytes / div);
            if (extrapolationResult?.ExtrapolatedPoints?.Count > 0)
            {
                seriesList.Add(new TimeSeries(extrapolationResult.ExtrapolatedPoints,
                    ChartTheme.FreeSpaceBrush, isDashed: true));
            }

            // Compact mode hides the extrapolation annotation.
            if (Compact)
            {
                ExtrapolatedAnnotation.Visibility = Visibility.Collapsed;
            }
            else if (extrapolationResult?.AnnotationText != null)
            {
                // Line breaks in the resource text are flattened so the annotation stays on one
                // line.
                ExtrapolatedAnnotation.Text = extrapolationResult.AnnotationText.Replace(Environment.NewLine, " ");
                ExtrapolatedAnnotation.Status = extrapolationResult.Status;
                ExtrapolatedAnnotation.Visibility = Visibility.Visible;
            }

            double totalGigaBytes = maxValueBytes / div;
            double usedGigaBytes = usedSpaceBytes / div;

            // If used and total are within 5% of the axis range of each other, move used down so both labels remain visible.
            double labelThreshold = maxValueBytes * 1.1 / div * 0.05;
            if (usedSpaceBytes > 0 && maxValueBytes > 0 &&
                Math.Abs(totalGigaBytes - usedGigaBytes) < labelThreshold)
            {
                usedGigaBytes = totalGigaBytes - labelThreshold;
            }

            var referenceLines = new List<ReferenceLine>();
            if (maxValueBytes > 0)
            {
                referenceLines.Add(new ReferenceLine(
                    maxValueBytes / div,
                    Properties.Resources.UsedSpaceChartControl_DriveTotalSize,
                    isLarge: false, isCollisionLabel: false));
            }
            if (usedSpaceBytes > 0)
            {
                // Flags the used-size label as colliding when it lies within 5% of the axis range
                // from the total. Example: total 500 and used 490 in chart units give an axis of
                // 550, a threshold of 27.5 and a gap of 10, so the label is flagged.
                bool collision = Math.Abs(totalGigaBytes - usedSpaceBytes / div) < labelThreshold;
                referenceLines.Add(new ReferenceLine(
                    usedSpaceBytes / div,
                    Properties.Resources.UsedSpaceChartControl_DriveUsedSize,
                    isLarge: true, isCollisionLabel: collision));
            }

            // The axis top is 10% above the drive total, leaving room above the total line.
            UsedSpaceChart.SetData(
                seriesList,
                referenceLines,
                maxValueBytes * 1.1 / div,
                string.Format(Properties.Resources.UsedSpaceChartControl_YAxis, scaleAndText.Value));
        }

        private ExtrapolationResult Extrapolate(List<UsedSpaceStats> usedSpaceStats, List<double> values, double maxValue)
        {
            if (usedSpaceStats.Count == 0)
            {
                return null;
            }

            // The 60 days before the newest entry are resampled to one value per day. They are
            // stored as interleaved x, y pairs, with x as the day index 0 to 59.
            int numberOfDaysToInspect = 60;
            double[] xy = new double[2 * numberOfDaysToInspect];

            DateTime referenceDate = usedSpaceStats[^1].CreationDate.AddDays(-numberOfDaysToInspect);
            for (int i = 0; i < numberOfDaysToInspect; i++)
            {
                xy[2 * i + 0] = i;
                xy[2 * i + 1] = GetValueForDate(usedSpaceStats, values, referenceDate.AddDays(i));
            }

            DateTime lastDate = usedSpaceStats[^1].CreationDate;

            long daysToExtrapolate = SharedConfig.UserSettings.MaxDaysToExtrapolateStorageUsage;
            var extrapolatedPoints = new List<TimePoint>();
            bool capacityReached = false;
            string extrapolationResultText = null;

            for (int i = 0; i < daysToExtrapolate; i++)
            {
                // The fitted line is evaluated at x = 59 + i, continuing past the last sampled
                // index, and each point is dated i days after the newest entry.
                double y = Extrapolation.calculateLinearRegression(xy, xy[2 * (numberOfDaysToInspect - 1)] + i);
                DateTime dt = lastDate.AddDays(i);
                extrapolatedPoints.Add(new TimePoint(dt, y));

                // The first forecast value at or above capacity ends the walk and yields a red
                // annotation naming that date.
                if (y >= maxValue)
                {
                    extrapolationResultText = string.Format(Properties.Resources.UsedSpaceChartControl_CapacityReached_Text, dt.ToString("D", CultureInfo.CurrentCulture));
                    capacityReached = true;
                    break;
                }
            }

            // Without a crossing, the text names the date that many days from now and the status
            // is green. A day limit of zero or less gives no points but still this text.
            if (!capacityReached)
            {
                lastDate = DateTime.Now;
                DateTime futureDate = lastDate.AddDays(daysToExtrapolate);
                extrapolationResultText = string.Format(Properties.Resources.UsedSpaceChartControl_CapacityLimitInTheFuture_Text, futureDate.ToString("D", CultureInfo.CurrentCulture), daysToExtrapolate);
            }

            return new ExtrapolationResult
            {
                ExtrapolatedPoints = extrapolatedPoints,
                AnnotationText = extrapolationResultText,
                Status = capacityReached ? InfoPanelStatus.Red : InfoPanelStatus.Green
            };
        }

        /// <summary>
        /// Returns the value of the latest entry dated on or before date, scanning from the newest
        /// entry; a date before every later entry falls back to the first value. This assumes
        /// ascending CreationDate order. Example: entries on days 1, 5 and 9 give values[1] for day
        /// 7 and values[0] for day 0.
        /// </summary>
        private double GetValueForDate(List<UsedSpaceStats> usedSpaceStats, List<double> values, DateTime date)
        {
            for (int i = usedSpaceStats.Count - 1; i > 0; i--)
            {
                double difference = (date - usedSpaceStats[i].CreationDate).TotalDays;
                if (difference >= 0)
                {
                    return values[i];
                }
            }
            return values[0];
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            MainWindow.AddToggleResourceShemeCallback(() =>
            {
                UpdateDataContext();
            });
        }

        public override void UpdateDataContext()
        {
            if (DataContext == null || !(DataContext is FileObject))
            {
                return;
            }

            UpdateData();
        }

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // Clears the chart when the new item has no volume or sub-root, or when that root has
            // no used-space stats.
            var fileObjectRoot = newFileObject.GetVolumeOrSubRoot;
            return fileObjectRoot == null || !fileObjectRoot.HasUsedSpaceStats;
        }

        protected override void ClearVisualData()
        {
            UsedSpaceChart.SetData(null, null, 0);
        }

        protected override void OnFileObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);

            // Only UsedSpaceStats changes redraw here, deferred at Background priority and skipped
            // while hidden. UpdateDataContext itself does not check visibility.
            if (e.PropertyName == nameof(FileObject.UsedSpaceStats))
            {
                if (!IsControlVisibleForUpdate())
                {
                    return;
                }
                Dispatcher.BeginInvoke((Action)UpdateDataContext, DispatcherPriority.Background);
            }
        }
    }
}
