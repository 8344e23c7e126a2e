using System.Runtime.InteropServices;

namespace MelsaRa.Shared.Lib.Base.FileEx;

/// <summary>The recycle bin of a drive as the shell counts it.</summary>
public static class RecycleBin
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ShQueryRbInfo
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string pszRootPath, ref ShQueryRbInfo pSHQueryRBInfo);

    /// <summary>The bytes and the number of items in the recycle bin of the drive of <paramref name="rootPath"/>.</summary>
    public static (long Size, long Count) Query(string rootPath)
    {
        var info = new ShQueryRbInfo { cbSize = Marshal.SizeOf<ShQueryRbInfo>() };
        Marshal.ThrowExceptionForHR(SHQueryRecycleBinW(rootPath, ref info));
        return (info.i64Size, info.i64NumItems);
    }
}
