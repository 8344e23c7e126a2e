using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts.Core
{
    /// <summary>
    /// A vertical bar chart: one bar per item in its own brush, a value axis with round ticks and
    /// its title, the labels under the bars and the value texts above them. A click on a bar raises
    /// <see cref="ItemClicked"/>.
    /// </summary>
    public sealed class BarChart : FrameworkElement
    {
        /// <summary>
        /// Left strip for tick labels, bottom strip for item labels, top strip for the axis title.
        /// </summary>
        private const double AxisWidth = 48;
        private const double LabelHeight = 36;
        private const double TitleHeight = 18;
        /// <summary>
        /// An empty default lets rendering and clicks run before SetItems is called.
        /// </summary>
        private IReadOnlyList<BarChartItem> _items = Array.Empty<BarChartItem>();
        private string? _axisTitle;

        public event EventHandler<BarChartItem>? ItemClicked;

        public void SetItems(IList<BarChartItem>? items, string? axisTitle)
        {
            // Copied, so later changes to the caller's list do not reach the chart; null becomes
            // empty.
            _items = items?.ToList() ?? new List<BarChartItem>();
            _axisTitle = axisTitle;
            InvalidateVisual();
        }

        /// <summary>
        /// Clamped at zero, so a control smaller than the strips gets an empty plot instead of a
        /// negative size.
        /// </summary>
        private Rect PlotArea => new(AxisWidth, TitleHeight, Math.Max(0, ActualWidth - AxisWidth), Math.Max(0, ActualHeight - TitleHeight - LabelHeight));

        /// <summary>The rectangle of bar <paramref name="index"/> with the axis reaching up to <paramref name="top"/>.</summary>
        private Rect BarRect(int index, double top, Rect plot)
        {
            // Each bar takes the middle 60 % of its slot: at width 300 with 3 items the slot is
            // 100 and the first bar spans 20 to 80.
            double slot = plot.Width / _items.Count;
            // Negative values and a top of zero give height zero, which also avoids dividing by
            // zero.
            double height = top > 0 ? plot.Height * Math.Max(0, _items[index].Value) / top : 0;
            return new Rect(plot.Left + slot * index + slot * 0.2, plot.Bottom - height, slot * 0.6, height);
        }

        private double Top
        {
            get
            {
                double max = _items.Count == 0 ? 0 : _items.Max(i => i.Value);
                IReadOnlyList<double> ticks = AxisTicks.Nice(max);
                // The top never falls below the largest value, so the tallest bar stays inside the
                // plot.
                return ticks.Count > 0 ? Math.Max(ticks[^1], max) : max;
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A transparent fill makes the whole area hit-testable, so clicks land in gaps and
            // above bars too.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (_items.Count == 0 || ActualWidth <= AxisWidth)
                return;
            Brush text = TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
            Brush muted = TryFindResource("TextMutedBrush") as Brush ?? Brushes.Gray;
            var gridPen = new Pen(TryFindResource("DividerBrush") as Brush ?? Brushes.LightGray, 1);
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var typeface = new Typeface("Segoe UI");
            Rect plot = PlotArea;
            double max = _items.Max(i => i.Value);
            IReadOnlyList<double> ticks = AxisTicks.Nice(max);
            double top = Top;
            // The tick spacing drives label formatting; with fewer than two ticks the top stands
            // in for it.
            double step = ticks.Count > 1 ? ticks[1] - ticks[0] : top;

            if (!string.IsNullOrEmpty(_axisTitle))
                dc.DrawText(Text(_axisTitle, muted, typeface, dpi), new Point(0, 0));
            foreach (double tick in ticks)
            {
                double y = plot.Bottom - (top > 0 ? plot.Height * tick / top : 0);
                dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
                var label = Text(AxisTicks.Format(tick, step), muted, typeface, dpi);
                dc.DrawText(label, new Point(AxisWidth - 4 - label.Width, y - label.Height / 2));
            }
            double slot = plot.Width / _items.Count;
            for (int i = 0; i < _items.Count; i++)
            {
                Rect bar = BarRect(i, top, plot);
                dc.DrawRectangle(_items[i].Fill, null, bar);
                var value = Text(_items[i].ValueText, text, typeface, dpi, slot);
                // Kept below the title strip when the bar reaches the top of the plot.
                dc.DrawText(value, new Point(plot.Left + slot * i + (slot - value.Width) / 2, Math.Max(TitleHeight, bar.Top - value.Height)));
                var name = Text(_items[i].Label, text, typeface, dpi, slot);
                // Labels may wrap to two lines within the slot before being trimmed.
                name.MaxLineCount = 2;
                dc.DrawText(name, new Point(plot.Left + slot * i + (slot - name.Width) / 2, plot.Bottom + 4));
            }
        }

        private static FormattedText Text(string value, Brush brush, Typeface typeface, double dpi, double maxWidth = 0)
        {
            var text = new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, brush, dpi)
            {
                Trimming = TextTrimming.CharacterEllipsis,
            };
            if (maxWidth > 0)
            {
                text.MaxTextWidth = maxWidth;
                text.TextAlignment = TextAlignment.Left;
            }
            return text;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_items.Count == 0)
                return;
            Point point = e.GetPosition(this);
            Rect plot = PlotArea;
            double top = Top;
            for (int i = 0; i < _items.Count; i++)
            {
                Rect bar = BarRect(i, top, plot);
                // The whole column above the bar counts as a hit, so short bars stay easy to
                // click; the 20 % gaps between bars do not.
                if (point.X >= bar.Left && point.X <= bar.Right && point.Y >= plot.Top && point.Y <= plot.Bottom)
                {
                    ItemClicked?.Invoke(this, _items[i]);
                    return;
                }
            }
        }
    }
}
