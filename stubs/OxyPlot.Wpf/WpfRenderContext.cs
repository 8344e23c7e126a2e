// Part of the stand-in for "OxyPlot.Wpf": draws OxyPlot.Core's render calls (lines, polygons,
// rectangles, ellipses, text) onto a WPF DrawingContext.
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace OxyPlot.Wpf;

/// <summary>An OxyPlot render context over a WPF <see cref="DrawingContext"/>.</summary>
internal class WpfRenderContext : RenderContextBase
{
    private readonly DrawingContext _dc;
    private readonly double _pixelsPerDip;
    private int _clips;

    public WpfRenderContext(DrawingContext dc, double pixelsPerDip)
    {
        _dc = dc;
        _pixelsPerDip = pixelsPerDip;
    }

    private static Brush? ToBrush(OxyColor c) => c.IsInvisible() ? null : new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));

    private static Pen? ToPen(OxyColor c, double thickness, double[]? dashArray = null, LineJoin lineJoin = LineJoin.Miter)
    {
        if (c.IsInvisible() || thickness <= 0)
            return null;
        var pen = new Pen(ToBrush(c), thickness)
        {
            LineJoin = lineJoin switch
            {
                LineJoin.Round => PenLineJoin.Round,
                LineJoin.Bevel => PenLineJoin.Bevel,
                _ => PenLineJoin.Miter,
            },
        };
        if (dashArray is { Length: > 0 })
            pen.DashStyle = new DashStyle(dashArray.Select(d => d / thickness), 0);
        return pen;
    }

    private static Point ToPoint(ScreenPoint p) => new(p.X, p.Y);

    private static Rect ToRect(OxyRect r) => new(r.Left, r.Top, Math.Max(0, r.Width), Math.Max(0, r.Height));

    private static StreamGeometry CreateGeometry(IList<ScreenPoint> points, bool closed)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(ToPoint(points[0]), closed, closed);
            ctx.PolyLineTo(points.Skip(1).Select(ToPoint).ToList(), true, true);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// edgeRenderingMode is ignored in every method here, so WPF anti-aliases all edges;
    /// OxyPlot.Wpf uses it to alias or snap edges.
    /// </summary>
    public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[]? dashArray = null, LineJoin lineJoin = LineJoin.Miter)
    {
        var pen = ToPen(stroke, thickness, dashArray, lineJoin);
        if (pen == null || points.Count < 2)
            return;
        _dc.DrawGeometry(null, pen, CreateGeometry(points, false));
    }

    public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[]? dashArray = null, LineJoin lineJoin = LineJoin.Miter)
    {
        if (points.Count < 2)
            return;
        _dc.DrawGeometry(ToBrush(fill), ToPen(stroke, thickness, dashArray, lineJoin), CreateGeometry(points, true));
    }

    public override void DrawRectangle(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode)
        => _dc.DrawRectangle(ToBrush(fill), ToPen(stroke, thickness), ToRect(rect));

    public override void DrawEllipse(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode)
        => _dc.DrawEllipse(ToBrush(fill), ToPen(stroke, thickness), new Point(rect.Center.X, rect.Center.Y), rect.Width / 2, rect.Height / 2);

    private FormattedText Format(string text, string? fontFamily, double fontSize, double fontWeight, Brush brush)
        => new(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(string.IsNullOrEmpty(fontFamily) ? "Segoe UI" : fontFamily), FontStyles.Normal,
                FontWeight.FromOpenTypeWeight((int)Math.Clamp(fontWeight, 1, 999)), FontStretches.Normal),
            fontSize > 0 ? fontSize : 12, brush, _pixelsPerDip);

    public override void DrawText(ScreenPoint p, string text, OxyColor fill, string? fontFamily = null, double fontSize = 10, double fontWeight = 500, double rotation = 0, HorizontalAlignment halign = HorizontalAlignment.Left, VerticalAlignment valign = VerticalAlignment.Top, OxySize? maxSize = null)
    {
        var brush = ToBrush(fill);
        if (brush == null || string.IsNullOrEmpty(text))
            return;
        var ft = Format(text, fontFamily, fontSize, fontWeight, brush);
        // maxSize makes WPF wrap and trim the text to that box rather than only clip it.
        if (maxSize != null)
        {
            ft.MaxTextWidth = Math.Max(1, maxSize.Value.Width);
            ft.MaxTextHeight = Math.Max(1, maxSize.Value.Height);
        }
        double dx = halign switch { HorizontalAlignment.Center => -ft.Width / 2, HorizontalAlignment.Right => -ft.Width, _ => 0 };
        double dy = valign switch { VerticalAlignment.Middle => -ft.Height / 2, VerticalAlignment.Bottom => -ft.Height, _ => 0 };
        _dc.PushTransform(new TranslateTransform(p.X, p.Y));
        if (rotation != 0)
            _dc.PushTransform(new RotateTransform(rotation));
        _dc.DrawText(ft, new Point(dx, dy));
        if (rotation != 0)
            _dc.Pop();
        _dc.Pop();
    }

    public override OxySize MeasureText(string text, string? fontFamily = null, double fontSize = 10, double fontWeight = 500)
    {
        if (string.IsNullOrEmpty(text))
            return OxySize.Empty;
        var ft = Format(text, fontFamily, fontSize, fontWeight, Brushes.Black);
        return new OxySize(ft.WidthIncludingTrailingWhitespace, ft.Height);
    }

    public override void DrawImage(OxyImage source, double srcX, double srcY, double srcWidth, double srcHeight, double destX, double destY, double destWidth, double destHeight, double opacity, bool interpolate)
    {
        // The charts of this program draw no images.
    }

    public override int ClipCount => _clips;

    public override void PushClip(OxyRect clippingRectangle)
    {
        _dc.PushClip(new RectangleGeometry(ToRect(clippingRectangle)));
        _clips++;
    }

    public override void PopClip()
    {
        if (_clips > 0)
        {
            _dc.Pop();
            _clips--;
        }
    }
}
