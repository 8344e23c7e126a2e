using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.DiskStat.WinApp.Main
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Returns 0 on failure; a result above cchBuffer is the buffer size needed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)]
            string lpszLongPath,
            [MarshalAs(UnmanagedType.LPTStr)]
          StringBuilder lpszShortPath,
            int cchBuffer);

        /// <summary>
        /// On false, Marshal.GetLastWin32Error gives the cause.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        public static extern bool MoveFile(string lpExistingFileName, string lpNewFileName);
    }
}
