using System.Runtime.InteropServices;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.WinApp.QuickErase;

/// <summary>The content of the recycle bins of all drives, as Windows counts it.</summary>
public static class RecycleBinInfo
{
    /// <summary>The number of items and their bytes; null when Windows cannot tell (or off Windows).</summary>
    public static (long Items, long Bytes)? Query()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var info = new ShQueryRecycleBinInfo { cbSize = Marshal.SizeOf<ShQueryRecycleBinInfo>() };
            return SHQueryRecycleBinW(null, ref info) == 0 ? (info.i64NumItems, info.i64Size) : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
            CommonUtilities.LogException(ex);
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ShQueryRecycleBinInfo
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? rootPath, ref ShQueryRecycleBinInfo info);
}
