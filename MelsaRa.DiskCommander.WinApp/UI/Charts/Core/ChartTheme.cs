using System;
using System.Windows.Media;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts.Core
{
    /// <summary>The brushes of the charts: used and free space, capacity bands, category fills and tree map branches.</summary>
    public static class ChartTheme
    {
        public static readonly Brush UsedSpaceBrush = Frozen(Color.FromRgb(0x00, 0x78, 0xD4));
        public static readonly Brush FreeSpaceBrush = Frozen(Color.FromRgb(0x6B, 0xB7, 0x00));
        public static readonly Brush CapacityTrackBrush = Frozen(Color.FromRgb(0xD6, 0xD6, 0xD6));

        /// <summary>The hues of the tree map's top-level branches, in order.</summary>
        public static readonly Color[] BranchPalette =
        {
            Color.FromRgb(0x00, 0x78, 0xD4), Color.FromRgb(0xE7, 0x48, 0x56), Color.FromRgb(0x10, 0x89, 0x3E),
            Color.FromRgb(0xFF, 0x8C, 0x00), Color.FromRgb(0x88, 0x17, 0x98), Color.FromRgb(0x00, 0x99, 0xBC),
            Color.FromRgb(0xC2, 0x39, 0xB3), Color.FromRgb(0x7A, 0x75, 0x74),
        };

        private static readonly Brush CapacityNormal = Frozen(Color.FromRgb(0x00, 0x78, 0xD4));
        private static readonly Brush CapacityHigh = Frozen(Color.FromRgb(0xFF, 0x8C, 0x00));
        private static readonly Brush CapacityFull = Frozen(Color.FromRgb(0xE8, 0x11, 0x23));

        /// <summary>Used capacity: blue, orange from 80 %, red from 90 %.</summary>
        public static Brush CapacityBrush(double usedPercent) =>
            usedPercent >= 90 ? CapacityFull : usedPercent >= 80 ? CapacityHigh : CapacityNormal;

        /// <summary>A category fill; cloud files (not on the disk) are drawn paler.</summary>
        public static Brush Fill(Color color, bool isCloud) =>
            Frozen(isCloud ? Lighten(color, 0.55) : color);

        /// <summary>A tree map node of a branch: the branch's hue, lighter with each level below it.</summary>
        public static Brush BranchFill(int hue, int depth) =>
            Frozen(Lighten(BranchPalette[Math.Abs(hue) % BranchPalette.Length], Math.Min(0.75, Math.Max(0, depth) * 0.15)));

        internal static Color Lighten(Color color, double amount) => Color.FromRgb(
            (byte)(color.R + (255 - color.R) * amount),
            (byte)(color.G + (255 - color.G) * amount),
            (byte)(color.B + (255 - color.B) * amount));

        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
