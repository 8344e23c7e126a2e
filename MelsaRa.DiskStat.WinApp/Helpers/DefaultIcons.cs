using System.Drawing;
using System.Runtime.InteropServices;

namespace MelsaRa.DiskStat.WinApp.Helpers;

/// <summary>
/// The Windows stock icons (document, folder, drive, ...) by their SHSTOCKICONID.
/// </summary>
internal static class DefaultIcons
{
    private const uint SHGSI_ICON = 0x000000100;
    private const uint SHGSI_SMALLICON = 0x000000001;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHSTOCKICONINFO
    {
        public uint cbSize;
        public IntPtr hIcon;
        public int iSysIconIndex;
        public int iIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPath;
    }

    [DllImport("shell32.dll", SetLastError = false)]
    private static extern int SHGetStockIconInfo(uint siid, uint uFlags, ref SHSTOCKICONINFO psii);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// The small (16 by 16) stock icon; the icon is copied, so the native handle is released at
    /// once.
    /// </summary>
    public static Icon GetStockIconSmall(uint stockIconId)
    {
        var info = new SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<SHSTOCKICONINFO>() };
        Marshal.ThrowExceptionForHR(SHGetStockIconInfo(stockIconId, SHGSI_ICON | SHGSI_SMALLICON, ref info));
        try
        {
            return (Icon)Icon.FromHandle(info.hIcon).Clone();
        }
        finally
        {
            DestroyIcon(info.hIcon);
        }
    }
}
