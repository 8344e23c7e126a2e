using System.Runtime.InteropServices;

namespace MelsaRa.DeskInfo.Lib.Engine;

internal static class OperatingSystemNativeMethods
{
    /// <summary>
    /// The native OSVERSIONINFOEXW; dwOSVersionInfoSize must hold the struct size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OSVERSIONINFOEX
    {
        public int dwOSVersionInfoSize;
        public int dwMajorVersion;
        public int dwMinorVersion;
        public int dwBuildNumber;
        public int dwPlatformId;
        /// <summary>
        /// Under CharSet.Unicode the 128 counts UTF-16 characters, so this inline buffer occupies
        /// 256 bytes of the marshalled struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public short wServicePackMajor;
        public short wServicePackMinor;
        public short wSuiteMask;
        public byte wProductType;
        public byte wReserved;
    }

    /// <summary>
    /// The W entry point is named explicitly so that the call receives the Unicode layout above.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetVersionExW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);
}
