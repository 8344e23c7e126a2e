using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts.Core
{
    /// <summary>A value at a moment.</summary>
    public sealed record TimePoint(DateTime Time, double Value);

    /// <summary>A line of a <see cref="UsedSpaceChart"/>.</summary>
    public sealed class TimeSeries
    {
        public TimeSeries(IReadOnlyList<TimePoint> points, Brush stroke, bool isDashed = false)
        {
            // Null points count as none.
            Points = points ?? Array.Empty<TimePoint>();
            Stroke = stroke;
            IsDashed = isDashed;
        }

        public IReadOnlyList<TimePoint> Points { get; }
        public Brush Stroke { get; }
        public bool IsDashed { get; }
    }

    /// <summary>A horizontal line at a value, labelled (the drive's capacity, its used space).</summary>
    public sealed class ReferenceLine
    {
        public ReferenceLine(double value, string label, bool isLarge, bool isCollisionLabel)
        {
            Value = value;
            // A null label becomes empty.
            Label = label ?? string.Empty;
            IsLarge = isLarge;
            IsCollisionLabel = isCollisionLabel;
        }

        public double Value { get; }
        public string Label { get; }
        /// <summary>Drawn thicker.</summary>
        public bool IsLarge { get; }
        /// <summary>Its label would overlap another one's and goes below the line.</summary>
        public bool IsCollisionLabel { get; }
    }

    /// <summary>
    /// Lines of values over time: a date axis spanning every point, a value axis from 0 to a given top with
    /// round ticks, and reference lines across the plot.
    /// </summary>
    public sealed class UsedSpaceChart : FrameworkElement
    {
        /// <summary>
        /// AxisWidth holds the value labels left of the plot; TitleHeight holds the axis title
        /// above it, DateHeight the dates below.
        /// </summary>
        private const double AxisWidth = 52;
        private const double DateHeight = 22;
        private const double TitleHeight = 18;
        private IReadOnlyList<TimeSeries> _series = Array.Empty<TimeSeries>();
        private IReadOnlyList<ReferenceLine> _lines = Array.Empty<ReferenceLine>();
        private double _top;
        private string? _axisTitle;

        public void SetData(IList<TimeSeries>? series, IList<ReferenceLine>? lines, double top, string? axisTitle = null)
        {
            // Copied so later changes to the caller's lists don't alter the drawing.
            _series = series?.ToList() ?? new List<TimeSeries>();
            _lines = lines?.ToList() ?? new List<ReferenceLine>();
            _top = top;
            _axisTitle = axisTitle;
            InvalidateVisual();
        }

        /// <summary>The first and last moment of all series; one day around a single moment.</summary>
        internal static (DateTime From, DateTime To) TimeRange(IEnumerable<TimeSeries> series)
        {
            // Points of all series together set one shared time axis.
            var times = series.SelectMany(s => s.Points).Select(p => p.Time).ToList();
            // With no points, today to tomorrow keeps the span above zero.
            if (times.Count == 0)
                return (DateTime.Today, DateTime.Today.AddDays(1));
            DateTime from = times.Min(), to = times.Max();
            // A single moment widens to 24 hours, because X divides by the span.
            return from == to ? (from.AddHours(-12), to.AddHours(12)) : (from, to);
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // The plot also leaves 8 px free on the right.
            var plot = new Rect(AxisWidth, TitleHeight, Math.Max(0, ActualWidth - AxisWidth - 8), Math.Max(0, ActualHeight - TitleHeight - DateHeight));
            // A top of 0 would divide by zero in Y.
            if (plot.Width <= 0 || plot.Height <= 0 || _series.Count == 0 || _top <= 0)
                return;
            Brush muted = TryFindResource("TextMutedBrush") as Brush ?? Brushes.Gray;
            var grid = new Pen(TryFindResource("DividerBrush") as Brush ?? Brushes.LightGray, 1);
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var typeface = new Typeface("Segoe UI");
            FormattedText Text(string value) => new(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, muted, dpi);

            var (from, to) = TimeRange(_series);
            double span = (to - from).TotalSeconds;
            double X(DateTime time) => plot.Left + plot.Width * (time - from).TotalSeconds / span;
            // Values above the top are drawn on the top edge. Example: top 500 and a plot 200 high
            // put 250 at 100 above the bottom.
            double Y(double value) => plot.Bottom - plot.Height * Math.Min(value, _top) / _top;

            if (!string.IsNullOrEmpty(_axisTitle))
                dc.DrawText(Text(_axisTitle), new Point(0, 0));
            IReadOnlyList<double> ticks = AxisTicks.Nice(_top);
            // The tick step, or the whole top with fewer than two ticks, is handed to Format with
            // each tick.
            double step = ticks.Count > 1 ? ticks[1] - ticks[0] : _top;
            // Ticks above the top are skipped, as Y would draw them on the top line with the wrong
            // label.
            foreach (double tick in ticks.Where(t => t <= _top))
            {
                dc.DrawLine(grid, new Point(plot.Left, Y(tick)), new Point(plot.Right, Y(tick)));
                var label = Text(AxisTicks.Format(tick, step));
                // Right-aligned 4 px left of the plot and centred on its grid line.
                dc.DrawText(label, new Point(AxisWidth - 4 - label.Width, Y(tick) - label.Height / 2));
            }
            // Only the first and last dates are labelled, in the current culture's short date
            // pattern.
            dc.DrawText(Text(from.ToString("d", CultureInfo.CurrentCulture)), new Point(plot.Left, plot.Bottom + 4));
            var end = Text(to.ToString("d", CultureInfo.CurrentCulture));
            dc.DrawText(end, new Point(plot.Right - end.Width, plot.Bottom + 4));

            // Reference lines are drawn before the series, so the series lie on top.
            foreach (ReferenceLine line in _lines)
            {
                var pen = new Pen(muted, line.IsLarge ? 2 : 1) { DashStyle = DashStyles.Dash };
                dc.DrawLine(pen, new Point(plot.Left, Y(line.Value)), new Point(plot.Right, Y(line.Value)));
                var label = Text(line.Label);
                // A label that would overlap the other one goes below its line.
                dc.DrawText(label, new Point(plot.Right - label.Width, line.IsCollisionLabel ? Y(line.Value) + 2 : Y(line.Value) - label.Height - 2));
            }

            foreach (TimeSeries series in _series)
            {
                var pen = new Pen(series.Stroke, 2) { DashStyle = series.IsDashed ? DashStyles.Dash : DashStyles.Solid };
                // Sorted by time so the line joins points in time order whatever the input order.
                var points = series.Points.OrderBy(p => p.Time).Select(p => new Point(X(p.Time), Y(p.Value))).ToList();
                // A single point gets only its dot.
                for (int i = 1; i < points.Count; i++)
                    dc.DrawLine(pen, points[i - 1], points[i]);
                foreach (Point point in points)
                    dc.DrawEllipse(series.Stroke, null, point, 2.5, 2.5);
            }
        }
    }
}
