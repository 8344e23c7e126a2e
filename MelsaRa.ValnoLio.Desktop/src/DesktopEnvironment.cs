using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MelsaRa.ValnoLio.Desktop;

/// <summary>
/// The system the shell runs on, and the desktop-wide settings it takes over under Windows PE.
/// </summary>
public static class DesktopEnvironment
{
    private const string MiniNTKey = @"SYSTEM\CurrentControlSet\Control\MiniNT";
    private const uint SPI_SETDESKWALLPAPER = 0x0014;
    private const uint SPI_SETWORKAREA = 0x002F;
    private const uint SPIF_SENDCHANGE = 0x02;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(uint action, uint param, string value, uint flags);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    private static extern bool SystemParametersInfo(uint action, uint param, ref RECT value, uint flags);

    /// <summary>Windows PE marks itself with the MiniNT key.</summary>
    public static bool IsWinPE()
    {
        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hklm.OpenSubKey(MiniNTKey);
            return key is not null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>The desktop paints this bitmap; without a shell nobody else sets one.</summary>
    public static bool SetWallpaper(string bitmap) =>
        SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, bitmap, SPIF_SENDCHANGE);

    /// <summary>The area maximized windows fill (device pixels): the screen above the taskbar.</summary>
    public static bool SetWorkArea(System.Drawing.Rectangle area)
    {
        RECT rect = new() { Left = area.Left, Top = area.Top, Right = area.Right, Bottom = area.Bottom };
        return SystemParametersInfo(SPI_SETWORKAREA, 0, ref rect, SPIF_SENDCHANGE);
    }
}
