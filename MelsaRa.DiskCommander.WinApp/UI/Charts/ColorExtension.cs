/*
 * Converts colors between System.Drawing and WPF's System.Windows.Media by copying the alpha, red,
 * green and blue bytes one to one. A round trip therefore returns the same ARGB value.
 */
using System.Runtime.CompilerServices;
using DrawingColor = System.Drawing.Color;
using MediaColor = System.Windows.Media.Color;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts;

public static class ColorExtension
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static DrawingColor ToDrawingColor(this MediaColor mediaColor) =>
        DrawingColor.FromArgb(mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static MediaColor ToMediaColor(this DrawingColor drawingColor) =>
        MediaColor.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);
}
