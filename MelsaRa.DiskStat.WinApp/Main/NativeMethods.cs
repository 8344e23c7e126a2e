/*
 * Gathers Win32 imports from kernel32, user32 and shell32, with the constants and struct they
 * need: short-path lookup, file moving, window-message registration and file-type lookup through
 * SHGetFileInfo.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.DiskStat.WinApp.Main
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Writes the 8.3 short form of lpszLongPath into lpszShortPath, which must hold cchBuffer
        /// characters. It returns the copied length, the needed size if the buffer is too small, or
        /// zero on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)]
            string lpszLongPath,
            [MarshalAs(UnmanagedType.LPTStr)]
          StringBuilder lpszShortPath,
            int cchBuffer);

        /// <summary>
        /// Returns false on failure; SetLastError lets the caller read the Win32 error code
        /// afterwards through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        public static extern bool MoveFile(string lpExistingFileName, string lpNewFileName);

        internal const int WM_KEYDOWN = 0x0100;

        /// <summary>
        /// Virtual-key code of F1, as carried in the wParam of a WM_KEYDOWN message.
        /// </summary>
        internal const int VK_F1 = 0x70;

        internal const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        /// <summary>
        /// The same name gives the same message number in every process.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegisterWindowMessage(string lpString);

        /// <summary>
        /// Values for the uFlags argument of SHGetFileInfo; combine them with | and cast to uint.
        /// </summary>
        [Flags]
        internal enum SHGetFileInfoConstants : uint
        {
            SHGFI_USEFILEATTRIBUTES = 0x000000010,
            SHGFI_TYPENAME = 0x000000400,
        }

        /// <summary>
        /// The Unicode sequential layout with fixed 260 and 80 character buffers matches the native
        /// SHFILEINFOW; pass Marshal.SizeOf of it as cbFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct Shfileinfo
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// With SHGFI_USEFILEATTRIBUTES the path need not exist; an extension alone is enough.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref Shfileinfo psfi, uint cbFileInfo, uint uFlags);
    }
}
