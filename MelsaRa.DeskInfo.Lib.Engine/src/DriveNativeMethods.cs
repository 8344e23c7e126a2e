using System.Runtime.InteropServices;

namespace MelsaRa.DeskInfo.Lib.Engine
{
    internal static class DriveNativeMethods
    {
        /// <summary>
        /// Overload that fills a single struct through a buffer of the size the call needs, since
        /// the name follows the struct in memory; the size is passed by ref so the call can report
        /// the size it needs.
        /// </summary>
        public static int WNetGetUniversalName(string lpLocalPath, InfoLevel dwInfoLevel, ref UNIVERSAL_NAME_INFO lpBuffer, ref int lpBufferSize)
        {
            const int ErrorMoreData = 234;
            int size = Math.Max(lpBufferSize, Marshal.SizeOf<UNIVERSAL_NAME_INFO>());
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                int result = WNetGetUniversalName(lpLocalPath, dwInfoLevel, buffer, ref size);
                if (result == ErrorMoreData)
                {
                    Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;
                    buffer = Marshal.AllocHGlobal(size);
                    result = WNetGetUniversalName(lpLocalPath, dwInfoLevel, buffer, ref size);
                }
                if (result == 0)
                {
                    lpBuffer = Marshal.PtrToStructure<UNIVERSAL_NAME_INFO>(buffer);
                }
                lpBufferSize = size;
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Raw buffer overload, for a caller that allocates memory of the size the call reports.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern int WNetGetUniversalName(string lpLocalPath, InfoLevel dwInfoLevel, IntPtr lpBuffer, ref int lpBufferSize);

        /// <summary>
        /// Values are the level numbers the native call expects.
        /// </summary>
        public enum InfoLevel
        {
            UniversalName = 1,
            RemoteName = 2
        }

        /// <summary>
        /// The struct holds only a string pointer; its string is marshalled as Unicode or ANSI to
        /// match the platform.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct UNIVERSAL_NAME_INFO
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpUniversalName;
        }
    }
}
