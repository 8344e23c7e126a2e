using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts.Core
{
    /// <summary>A slice of a <see cref="DonutChart"/>: its share, brush and the text shown for it.</summary>
    public sealed class DonutSlice
    {
        public DonutSlice(string label, double value, Brush fill)
        {
            // A null label becomes empty, so the tool tip never gets a null line.
            Label = label ?? string.Empty;
            Value = value;
            Fill = fill;
        }

        public string Label { get; }
        public double Value { get; }
        public Brush Fill { get; }

        /// <summary>The text of the slice (tool tip; the first slice's text stands in the middle).</summary>
        public string? DisplayText { get; set; }
    }

    /// <summary>A ring of slices, each spanning its share of the total, clockwise from the top.</summary>
    public sealed class DonutChart : FrameworkElement
    {
        private IReadOnlyList<DonutSlice> _slices = Array.Empty<DonutSlice>();

        public void SetSlices(IEnumerable<DonutSlice> slices)
        {
            // Copied so later changes to the caller's sequence don't alter the drawing; null shows
            // no slices.
            _slices = slices?.ToList() ?? new List<DonutSlice>();
            // One tool tip line per slice: its DisplayText, or else its label.
            ToolTip = string.Join(Environment.NewLine, _slices.Select(s => s.DisplayText ?? s.Label));
            InvalidateVisual();
        }

        /// <summary>Start and sweep angle (degrees, clockwise from the top) of each slice.</summary>
        internal static List<(double Start, double Sweep)> Angles(IReadOnlyList<double> values)
        {
            // Negative values count as zero in the total and in their own sweep. Example: 3, -1, 1
            // give a total of 4 and sweeps of 270, 0 and 90. A total of 0 gives every slice a
            // sweep of 0.
            double total = values.Sum(v => Math.Max(0, v));
            var result = new List<(double, double)>();
            double start = 0;
            foreach (double value in values)
            {
                double sweep = total > 0 ? 360 * Math.Max(0, value) / total : 0;
                result.Add((start, sweep));
                start += sweep;
            }
            return result;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double size = Math.Min(ActualWidth, ActualHeight);
            // The empty check also guards the _slices[0] read below.
            if (size <= 0 || _slices.Count == 0)
                return;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            // The hole's radius is 62 % of the outer radius.
            double outer = size / 2, inner = outer * 0.62;
            var angles = Angles(_slices.Select(s => s.Value).ToList());
            for (int i = 0; i < _slices.Count; i++)
            {
                var (start, sweep) = angles[i];
                if (sweep <= 0)
                    continue;
                // An arc whose end meets its start draws nothing, so a slice of about the whole
                // circle is drawn as a full annulus instead.
                dc.DrawGeometry(_slices[i].Fill, null, sweep >= 359.99
                    ? new CombinedGeometry(GeometryCombineMode.Exclude, new EllipseGeometry(center, outer, outer), new EllipseGeometry(center, inner, inner))
                    : Ring(center, inner, outer, start, sweep));
            }
            if (_slices[0].DisplayText is { Length: > 0 } text)
            {
                var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12,
                    TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip)
                {
                    MaxTextWidth = inner * 1.8,
                    TextAlignment = TextAlignment.Center,
                };
                // The text box, 1.8 inner radii wide, is centred in the hole, whose diameter is 2
                // inner radii.
                dc.DrawText(formatted, new Point(center.X - formatted.MaxTextWidth / 2, center.Y - formatted.Height / 2));
            }
        }

        private static Point On(Point center, double radius, double degrees)
        {
            // Subtracting 90 puts 0 degrees at the top; with y pointing down, growing angles run
            // clockwise.
            double radians = (degrees - 90) * Math.PI / 180;
            return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
        }

        private static Geometry Ring(Point center, double inner, double outer, double start, double sweep)
        {
            // Sweeps over 180 degrees need the large-arc flag, or the arc takes the short way
            // round.
            bool large = sweep > 180;
            var figure = new PathFigure { StartPoint = On(center, outer, start), IsClosed = true };
            figure.Segments.Add(new ArcSegment(On(center, outer, start + sweep), new Size(outer, outer), 0, large, SweepDirection.Clockwise, true));
            // The outline runs clockwise along the outer edge, in to the inner edge, then back
            // counterclockwise, and closes.
            figure.Segments.Add(new LineSegment(On(center, inner, start + sweep), true));
            figure.Segments.Add(new ArcSegment(On(center, inner, start), new Size(inner, inner), 0, large, SweepDirection.Counterclockwise, true));
            return new PathGeometry(new[] { figure });
        }
    }
}
