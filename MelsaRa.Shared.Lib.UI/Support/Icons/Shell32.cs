using System.Runtime.InteropServices;

namespace MelsaRa.Shared.Lib.UI.Support.Icons;

/// <summary>The shell icon functions (shell32.dll).</summary>
public static class Shell32
{
    public const int MaxPath = 260;

    /// <summary>SHFILEINFO: what SHGetFileInfo fills in.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Shfileinfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)]
        public string szDisplayName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>A COM result code; negative values are failures.</summary>
    public readonly struct HResult
    {
        public HResult(int value) => Value = value;

        public int Value { get; }

        public bool IsFailure => Value < 0;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref Shfileinfo psfi, uint cbFileInfo, uint uFlags);

    /// <summary>The overload for an item id list (with SHGFI_PIDL).</summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr SHGetFileInfo(IntPtr pidl, uint dwFileAttributes, ref Shfileinfo psfi, uint cbFileInfo, uint uFlags);

    /// <summary>The item id list of a special folder; free it with <see cref="ILFree"/>.</summary>
    public static HResult SHGetFolderLocation(IntPtr hwnd, int nFolder, IntPtr token, int dwReserved, out IntPtr pidl)
    {
        return new HResult(NativeSHGetFolderLocation(hwnd, nFolder, token, dwReserved, out pidl));
    }

    [DllImport("shell32.dll", EntryPoint = "SHGetFolderLocation")]
    private static extern int NativeSHGetFolderLocation(IntPtr hwnd, int nFolder, IntPtr token, int dwReserved, out IntPtr pidl);

    [DllImport("shell32.dll")]
    public static extern void ILFree(IntPtr pidl);
}
