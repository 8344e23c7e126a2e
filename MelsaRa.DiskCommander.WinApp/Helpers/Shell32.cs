/*
 * Declares Win32 shell calls and the structs and flags they take, so managed code can ask the
 * shell about files. SHGetFileInfo fills a Shfileinfo passed by ref, for either a path or a PIDL,
 * depending on the SHGFI_ flags. SHGetFolderLocation hands back a PIDL that must later go to
 * ILFree. AssocGetPerceivedType maps a file extension to a PerceivedType and PerceivedFlag.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

public static class Shell32
{
    /// <summary>
    /// Size of the szDisplayName buffer, matching the Win32 MAX_PATH path limit.
    /// </summary>
    private const int MaxPath = 260;

    public const uint SHGFI_ICON              = 0x000000100;     // get icon
    public const uint SHGFI_LINKOVERLAY       = 0x000008000;     // put a link overlay on icon
    public const uint SHGFI_LARGEICON         = 0x000000000;     // get large icon
    public const uint SHGFI_SMALLICON         = 0x000000001;     // get small icon
    public const uint SHGFI_EXTRALARGEICON    = 0x000000002;     // get extra large icon
    public const uint SHGFI_SYSSMALL          = 0x000000003;     // get extra small icon
    public const uint SHGFI_JUMBO             = 0x000000004;     // get Jumbo icon
    public const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;     // use passed dwFileAttribute
    public const uint SHGFI_TYPENAME          = 0x000000400;
    /// <summary>
    /// Passed as dwFileAttributes with SHGFI_USEFILEATTRIBUTES, so the shell answers for a name
    /// without reading the file.
    /// </summary>
    public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
    public const uint FILE_ATTRIBUTE_FILE      = 0x00000080;
    public const uint SHGFI_DISPLAYNAME       = 0x000000200;
    public const uint SHGFI_PIDL              = 0x00000008;      // pszPath is a pidl

    /// <summary>
    /// PIDL overload; the shell reads the first argument as a PIDL only when SHGFI_PIDL is set.
    /// </summary>
    [DllImport("shell32")]
    public static extern IntPtr SHGetFileInfo(IntPtr pidl, uint dwFileAttributes, ref Shfileinfo psfi, uint cbFileInfo, uint flags);

    [DllImport("Shell32.dll")]
    public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref Shfileinfo psfi, uint cbFileInfo, uint uFlags);

    /// <summary>
    /// The shell allocates the returned pidl; release it with ILFree once it is no longer needed.
    /// </summary>
    [DllImport("shell32")]
    public static extern HResult SHGetFolderLocation(IntPtr hwnd, int nFolder, IntPtr token, int dwReserved, out nint pidl);

    [DllImport("shell32")]
    public static extern void ILFree(nint pidl);

    /// <summary>
    /// With PreserveSig false, a failing HRESULT is thrown as an exception.
    /// </summary>
    [DllImport("Shlwapi.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void AssocGetPerceivedType
        ([MarshalAs(UnmanagedType.LPWStr)] string extension, out PerceivedType perceivedType, out PerceivedFlag perceivedFlags, IntPtr ptrType);

    [Flags]
    public enum PerceivedFlag
    {
        Undefined = 0x00000000,
        Softcoded = 0x00000001,
        Hardcoded = 0x00000002,
        NativeSupport = 0x00000004,
        GdiPlus = 0x00000010,
        Wmsdk = 0x00000020,
        ZipFolder = 0x00000040
    }

    [Flags]
    public enum PerceivedType
    {
        Custom = -3,
        Unspecified = -2,
        Folder = -1,
        Unknown = 0,
        Text = 1,
        Image = 2,
        Audio = 3,
        Video = 4,
        Compressed = 5,
        Document = 6,
        System = 7,
        Application = 8,
        GameMedia = 9,
        Contacts = 10
    }

    /// <summary>
    /// The default ANSI CharSet here and on the imports keeps the string buffers matched to the
    /// ANSI SHGetFileInfo entry point. Pass Marshal.SizeOf of this struct as cbFileInfo.
    /// </summary>
    public struct Shfileinfo
    {
        public const int Namesize = 80;
        public readonly IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }
}
