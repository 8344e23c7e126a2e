/*
 * Imports iphlpapi GetBestInterface, which returns a status code and writes the chosen interface
 * index through the ref argument.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.DeskInfo.Lib.Engine
{
    internal static class NetworkNativeMethods
    {
        [DllImport("iphlpapi")]
        internal static extern int GetBestInterface(uint dwDestAddr, ref uint pdwBestIfIndex);
    }
}
