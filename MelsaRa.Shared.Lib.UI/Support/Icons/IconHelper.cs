using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.Shared.Lib.UI.Support.Icons;

/// <summary>The shell's stock icons for drives, folders and files, small size, cached and frozen.</summary>
public static class IconHelper
{
    private const uint SIID_DOCNOASSOC = 0;
    private const uint SIID_FOLDER = 3;
    private const uint SIID_DRIVEFIXED = 8;
    private const uint SHGSI_ICON = 0x100;
    private const uint SHGSI_SMALLICON = 0x1;

    private static readonly Dictionary<uint, ImageSource> Cache = [];

    public static ImageSource GetDefaultDriveIcon() => StockIcon(SIID_DRIVEFIXED);

    public static ImageSource GetDefaultFolderIcon() => StockIcon(SIID_FOLDER);

    public static ImageSource GetDefaultFileIcon() => StockIcon(SIID_DOCNOASSOC);

    /// <summary>Turns an icon handle into a frozen image; the handle stays the caller's.</summary>
    public static ImageSource FromIconHandle(IntPtr hIcon)
    {
        BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        source.Freeze();
        return source;
    }

    private static ImageSource StockIcon(uint id)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(id, out ImageSource? cached))
            {
                return cached;
            }

            var info = new SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<SHSTOCKICONINFO>() };
            ImageSource image;
            if (SHGetStockIconInfo(id, SHGSI_ICON | SHGSI_SMALLICON, ref info) >= 0 && info.hIcon != IntPtr.Zero)
            {
                image = FromIconHandle(info.hIcon);
                User32.DestroyIcon(info.hIcon);
            }
            else
            {
                // Without the shell an empty image keeps the layout.
                image = new DrawingImage(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
                image.Freeze();
            }

            Cache[id] = image;
            return image;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHSTOCKICONINFO
    {
        public uint cbSize;
        public IntPtr hIcon;
        public int iSysImageIndex;
        public int iIcon;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPath;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetStockIconInfo(uint siid, uint uFlags, ref SHSTOCKICONINFO psii);
}
