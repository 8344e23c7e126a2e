using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts.Core
{
    /// <summary>
    /// A horizontal bar of segments, each as wide as its share of a scale; the rest of the scale is the
    /// empty track. Segments carry a key that the click and hover events hand back.
    /// </summary>
    public sealed class StorageBar : FrameworkElement
    {
        /// <summary>One part of the bar.</summary>
        public sealed record Segment(object Key, long Bytes, Brush Fill, string? ToolTip);

        private IReadOnlyList<Segment> _segments = Array.Empty<Segment>();
        private long _scale;
        private object? _highlighted;
        private object? _hovered;

        public StorageBar(double height)
        {
            Height = height;
            SnapsToDevicePixels = true;
            ToolTipService.SetInitialShowDelay(this, 200);
        }

        public event EventHandler<object?>? SegmentClicked;
        public event EventHandler<object?>? SegmentHovered;

        /// <summary>Shows <paramref name="segments"/> against <paramref name="scale"/> (their sum when smaller).</summary>
        public void SetSegments(IReadOnlyList<Segment> segments, long scale)
        {
            _segments = segments ?? Array.Empty<Segment>();
            _scale = Math.Max(scale, _segments.Sum(s => Math.Max(0, s.Bytes)));
            InvalidateVisual();
        }

        /// <summary>Draws the segment of <paramref name="key"/> emphasized, the others dimmed; null shows all alike.</summary>
        public void Highlight(object? key)
        {
            _highlighted = key;
            InvalidateVisual();
        }

        /// <summary>The left and right edge of each segment at a given width.</summary>
        internal static List<(Segment Segment, double Left, double Right)> Layout(IReadOnlyList<Segment> segments, long scale, double width)
        {
            var result = new List<(Segment, double, double)>();
            if (scale <= 0 || width <= 0)
                return result;
            long before = 0;
            foreach (Segment segment in segments)
            {
                long bytes = Math.Max(0, segment.Bytes);
                double left = width * before / scale;
                before += bytes;
                result.Add((segment, left, width * before / scale));
            }
            return result;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var track = TryFindResource("SurfacePressedBrush") as Brush ?? Brushes.Gainsboro;
            dc.DrawRectangle(track, null, new Rect(0, 0, ActualWidth, ActualHeight));
            foreach (var (segment, left, right) in Layout(_segments, _scale, ActualWidth))
            {
                if (right - left <= 0)
                    continue;
                dc.PushOpacity(_highlighted == null || Equals(_highlighted, segment.Key) ? 1.0 : 0.4);
                dc.DrawRectangle(segment.Fill, null, new Rect(left, 0, right - left, ActualHeight));
                dc.Pop();
            }
        }

        private Segment? SegmentAt(Point point) =>
            Layout(_segments, _scale, ActualWidth).FirstOrDefault(s => point.X >= s.Left && point.X < s.Right).Segment;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Segment? segment = SegmentAt(e.GetPosition(this));
            if (!Equals(segment?.Key, _hovered))
            {
                _hovered = segment?.Key;
                ToolTip = segment?.ToolTip;
                SegmentHovered?.Invoke(this, _hovered);
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _hovered = null;
            SegmentHovered?.Invoke(this, null);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (SegmentAt(e.GetPosition(this)) is { } segment)
                SegmentClicked?.Invoke(this, segment.Key);
        }
    }
}
