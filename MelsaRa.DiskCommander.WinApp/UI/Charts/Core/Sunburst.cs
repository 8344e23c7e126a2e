using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts.Core
{
    /// <summary>A node of a <see cref="Sunburst"/>: its name, size and children, with the object it stands for.</summary>
    public sealed class SunburstNode
    {
        private readonly Func<long, string> _formatSize;

        public SunburstNode(string name, long size, Func<long, string> formatSize, object? tag)
        {
            // A null name becomes empty.
            Name = name ?? string.Empty;
            Size = size;
            _formatSize = formatSize;
            Tag = tag;
        }

        public string Name { get; }
        public long Size { get; }
        public object? Tag { get; }
        public bool IsFolder { get; init; }
        /// <summary>
        /// Entries may be null; layout skips them.
        /// </summary>
        public List<SunburstNode?> Children { get; } = new();

        public string SizeText => _formatSize(Size);
    }

    /// <summary>
    /// Rings around a hub: the root in the middle, each level one ring further out, every node an arc as
    /// wide as its share of its parent. Clicking an arc raises <see cref="SegmentActivated"/>; clicking the
    /// hub raises <see cref="HubActivated"/> when <see cref="CanGoUp"/>.
    /// </summary>
    public sealed class Sunburst : FrameworkElement
    {
        /// <summary>
        /// The radius is split into MaxRings + 1 bands: the hub and one band per ring.
        /// </summary>
        private const int MaxRings = 6;
        private SunburstNode? _root;
        private readonly List<(SunburstNode Node, int Ring, double Start, double Sweep)> _arcs = new();

        public event EventHandler<object?>? SegmentActivated;
        public event EventHandler? HubActivated;

        public bool CanGoUp { get; set; }

        public void SetRoot(SunburstNode? root)
        {
            _root = root;
            _arcs.Clear();
            // The root is the hub, not an arc; its children fill ring 1 round the full circle.
            if (root != null)
                Layout(root, 1, 0, 360);
            InvalidateVisual();
        }

        /// <summary>Lays the children of <paramref name="node"/> out on ring <paramref name="ring"/> within its arc.</summary>
        private void Layout(SunburstNode node, int ring, double start, double sweep)
        {
            // Nothing deeper than MaxRings is laid out; a zero-size node would divide by zero
            // below.
            if (ring > MaxRings || node.Size <= 0)
                return;
            double at = start;
            foreach (SunburstNode? child in node.Children)
            {
                if (child == null || child.Size <= 0)
                    continue;
                // A child's share is capped at its parent's whole sweep. Example: a child of 25 in
                // a parent of 100 spanning 90 degrees gets 22.5 degrees.
                double childSweep = sweep * Math.Min(1.0, (double)child.Size / node.Size);
                // Arcs under half a degree are dropped with their subtrees, but still advance the
                // start, so later siblings keep their angles.
                if (childSweep >= 0.5)
                {
                    _arcs.Add((child, ring, at, childSweep));
                    Layout(child, ring + 1, at, childSweep);
                }
                at += childSweep;
            }
        }

        private (Point Center, double Ring) Geometry()
        {
            double radius = Math.Min(ActualWidth, ActualHeight) / 2;
            // Example: a 280 by 200 control gives a radius of 100 and bands of 100 / 7 ≈ 14.3.
            return (new Point(ActualWidth / 2, ActualHeight / 2), radius / (MaxRings + 1));
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fill makes the whole area hit-testable, empty space included.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (_root == null)
                return;
            var (center, ring) = Geometry();
            var outline = new Pen(TryFindResource("SurfaceBrush") as Brush ?? Brushes.White, 1);
            Brush hub = TryFindResource("SurfacePressedBrush") as Brush ?? Brushes.Gainsboro;
            dc.DrawEllipse(hub, outline, center, ring, ring);
            // Layout is depth-first, so each ring-1 arc is followed by its own descendants;
            // counting ring-1 arcs gives every branch one palette hue, wrapping after eight.
            int top = 0;
            foreach (var (node, index, start, sweep) in _arcs)
            {
                if (index == 1)
                    top++;
                Color hue = ChartTheme.BranchPalette[(top - 1 + ChartTheme.BranchPalette.Length) % ChartTheme.BranchPalette.Length];
                // Each ring further out lightens by 0.12, capped at 0.7. Example: ring 4 gets
                // 0.36.
                var fill = new SolidColorBrush(ChartTheme.Lighten(hue, Math.Min(0.7, (index - 1) * 0.12)));
                // Ring i spans from i to i + 1 band widths; band 0 is the hub.
                dc.DrawGeometry(fill, outline, Arc(center, ring * index, ring * (index + 1), start, sweep));
            }
            // The root's name and size fit the hub: at most two lines, 1.9 bands wide against its
            // 2-band diameter.
            var text = new FormattedText(_root.Name + Environment.NewLine + _root.SizeText, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip)
            { MaxTextWidth = ring * 1.9, TextAlignment = TextAlignment.Center, MaxLineCount = 2, Trimming = TextTrimming.CharacterEllipsis };
            dc.DrawText(text, new Point(center.X - text.MaxTextWidth / 2, center.Y - text.Height / 2));
        }

        private static Point On(Point center, double radius, double degrees)
        {
            double radians = (degrees - 90) * Math.PI / 180;
            return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
        }

        private static Geometry Arc(Point center, double inner, double outer, double start, double sweep)
        {
            // A full circle's end point equals its start, which an arc segment draws as nothing,
            // so the sweep stays just under 360.
            sweep = Math.Min(sweep, 359.99);
            bool large = sweep > 180;
            var figure = new PathFigure { StartPoint = On(center, outer, start), IsClosed = true };
            figure.Segments.Add(new ArcSegment(On(center, outer, start + sweep), new Size(outer, outer), 0, large, SweepDirection.Clockwise, true));
            figure.Segments.Add(new LineSegment(On(center, inner, start + sweep), true));
            figure.Segments.Add(new ArcSegment(On(center, inner, start), new Size(inner, inner), 0, large, SweepDirection.Counterclockwise, true));
            return new PathGeometry(new[] { figure });
        }

        /// <summary>The node under a point: null for the hub or empty space.</summary>
        private (bool Hub, SunburstNode? Node) HitAt(Point point)
        {
            var (center, ring) = Geometry();
            Vector offset = point - center;
            double distance = offset.Length;
            // A control with no size has no hits.
            if (ring <= 0)
                return (false, null);
            if (distance <= ring)
                return (true, null);
            // The band the distance falls in is the ring; beyond the last ring no arc matches.
            int index = (int)(distance / ring);
            // Converts to the chart's angle: 0 at the top, clockwise, 0 to 360. Example: a point
            // straight right gives 0 + 90 = 90.
            double angle = (Math.Atan2(offset.Y, offset.X) * 180 / Math.PI + 90 + 360) % 360;
            // No match yields the default tuple, whose Node is null.
            var arc = _arcs.FirstOrDefault(a => a.Ring == index && angle >= a.Start && angle < a.Start + a.Sweep);
            return (false, arc.Node);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var (_, node) = HitAt(e.GetPosition(this));
            // Cleared over the hub and empty space.
            ToolTip = node == null ? null : node.Name + " – " + node.SizeText;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var (hub, node) = HitAt(e.GetPosition(this));
            // A hub click does nothing unless CanGoUp.
            if (hub && CanGoUp)
                HubActivated?.Invoke(this, EventArgs.Empty);
            else if (node != null)
                SegmentActivated?.Invoke(this, node.Tag);
        }
    }
}
