using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

/// <summary>The shell's stock icons (drive, folder, document) in the small size.</summary>
internal static class DefaultIcons
{
    private const uint ShgsiIcon = 0x100;
    private const uint ShgsiSmallIcon = 0x1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StockIconInfo
    {
        public uint cbSize;
        public IntPtr hIcon;
        public int iSysIconIndex;
        public int iIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPath;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetStockIconInfo(uint siid, uint flags, ref StockIconInfo info);

    /// <summary>A copy of the stock icon <paramref name="type"/> (a SHSTOCKICONID); the shell's handle is released.</summary>
    public static Icon GetStockIconSmall(uint type)
    {
        var info = new StockIconInfo { cbSize = (uint)Marshal.SizeOf<StockIconInfo>() };
        Marshal.ThrowExceptionForHR(SHGetStockIconInfo(type, ShgsiIcon | ShgsiSmallIcon, ref info));
        try
        {
            return (Icon)Icon.FromHandle(info.hIcon).Clone();
        }
        finally
        {
            User32.DestroyIcon(info.hIcon);
        }
    }
}
