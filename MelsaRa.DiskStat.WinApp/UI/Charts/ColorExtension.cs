/*
 * Converts colors between WPF's System.Windows.Media.Color and System.Drawing.Color by copying the
 * alpha, red, green and blue bytes unchanged, so a round trip gives back the same channel values.
 */
using System.Runtime.CompilerServices;

namespace MelsaRa.DiskStat.WinApp.UI.Charts
{
    public static class ColorExtension
    {
        /// <summary>
        /// AggressiveInlining only asks the JIT to inline; it may still decline.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static System.Drawing.Color ToDrawingColor(this System.Windows.Media.Color mediaColor)
        {
            return System.Drawing.Color.FromArgb(
                mediaColor.A,
                mediaColor.R,
                mediaColor.G,
                mediaColor.B);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static System.Windows.Media.Color ToMediaColor(this System.Drawing.Color drawingColor)
        {
            return System.Windows.Media.Color.FromArgb(
                drawingColor.A,
                drawingColor.R,
                drawingColor.G,
                drawingColor.B);
        }
    }
}
