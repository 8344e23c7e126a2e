using System;
using System.Runtime.InteropServices;

namespace MelsaRa.DiskStat.WinApp.Helpers
{
    //http://www.pinvoke.net/
    public static class Shell32
    {
        //http://zerowire.svn.sourceforge.net/viewvc/zerowire/Service/SharedLib/Native/Shell32.cs?revision=856&view=co
        [DllImport("shell32")]
        public static extern IntPtr SHGetFileInfo(IntPtr pidl, uint dwFileAttributes, ref Shfileinfo psfi, uint cbFileInfo, uint flags);

        /// <summary>
        /// Path overload; pass a pidl through the IntPtr overload together with SHGFI_PIDL.
        /// </summary>
        [DllImport("Shell32.dll")]
        public static extern IntPtr SHGetFileInfo (string pszPath, uint dwFileAttributes, ref Shfileinfo psfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// Field order and SizeConst values must match the native SHFILEINFO layout.
        /// </summary>
        private const int MaxPath = 260;

        /// <summary>
        /// Contains information about a file object.
        /// </summary>
        public struct Shfileinfo
        {
            /// <summary>
            /// Maximum string size.
            /// </summary>
            public const int Namesize = 80;

            /// <summary>
            ///  The handle to the icon that represents the file.
            /// </summary> 
            public readonly IntPtr hIcon;

            /// <summary>
            /// The index of the icon image within the system image list.
            /// </summary> 
            public int iIcon;

            /// <summary>
            /// An array of values that indicates the attributes of the file object.
            /// </summary> 
            public uint dwAttributes;

            /// <summary>
            /// A string that contains the name of the file as it appears in the Windows Shell, or the path and file name of the file that contains the icon representing the file.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)]
	        public string szDisplayName;

            /// <summary>
            /// A string that describes the type of file.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Namesize)] 
	        public string szTypeName;
        } 

        /// <summary>
        /// With SHGFI_ICON the returned hIcon belongs to the caller and must be freed with
        /// User32.DestroyIcon.
        /// </summary>
        public const uint SHGFI_ICON = 0x000000100; // get icon
        public const uint SHGFI_LINKOVERLAY = 0x000008000; // put a link overlay on icon

        /// <summary>
        /// The values 0 to 4 are a count, not bits: OR-ing SMALLICON (1) and EXTRALARGEICON (2)
        /// gives 3, the SYSSMALL value.
        /// </summary>
        public const uint SHGFI_LARGEICON = 0x000000000; // get large icon
        public const uint SHGFI_SMALLICON = 0x000000001; // get small icon
        public const uint SHGFI_EXTRALARGEICON = 0x000000002; // get descriptive (extra large) icon
        public const uint SHGFI_SYSSMALL = 0x000000003; // get system small icon
        public const uint SHGFI_JUMBO = 0x000000004; // get jumbo (thumbnail) icon
        /// <summary>
        /// With this flag the path need not exist; dwFileAttributes decides whether it is treated
        /// as a file or a folder.
        /// </summary>
        public const uint SHGFI_USEFILEATTRIBUTES = 0x000000010; // use passed dwFileAttribute

        /// <summary>
        /// Members are consecutive numbers, some negative, so test with equality: Audio (3) holds
        /// the bits of Text (1) and Image (2).
        /// </summary>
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

        [Flags]
        public enum PerceivedFlag
        {
            // Stealth flags, that can be typecast to and from their PERCEIVED* counterparts.
            Undefined = 0 << 0,
            Softcoded = 1 << 0,
            Hardcoded = 1 << 1,
            NativeSupport = 1 << 2,
            // Flags that don't get mapped to shellTypes.h.
            GdiPlus = 1 << 4,
            Wmsdk = 1 << 5,
            ZipFolder = 1 << 6
        }

        public const uint SHGFI_TYPENAME = 0x400;
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        public const uint FILE_ATTRIBUTE_FILE = 0x00000080;

        /// <summary>
        /// PreserveSig is false, so a failing HRESULT is thrown as an exception instead of being
        /// returned.
        /// </summary>
        [DllImport("Shlwapi.dll", ExactSpelling = true, SetLastError = false, PreserveSig = false)]
        public static extern void AssocGetPerceivedType([MarshalAs(UnmanagedType.LPWStr)]string extension,
            out PerceivedType perceivedType,
            out PerceivedFlag perceivedFlags,
            IntPtr ptrType);

        public const uint SHGFI_DISPLAYNAME = 0x000000200;    // get display name
        public const uint SHGFI_PIDL = 0x000000008;           // pszPath is a pidl

        /// <summary>
        /// The returned pidl must be released with ILFree once it has been used.
        /// </summary>
        [DllImport("shell32", SetLastError = false)]
        public static extern HResult SHGetFolderLocation(IntPtr hwnd, int nFolder, IntPtr token, int dwReserved, out IntPtr pidl);

        [DllImport("shell32", SetLastError = false)]
        public static extern void ILFree(IntPtr pidl);
    }

}
