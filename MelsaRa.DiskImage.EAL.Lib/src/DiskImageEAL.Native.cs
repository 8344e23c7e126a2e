namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// DiskImageEAL derives from NativeMethods, so its partials call the engine entry points by
    /// their own names, and other assemblies reach the public ones as DiskImageEAL members.
    /// </summary>
    public partial class DiskImageEAL : NativeMethods
    {
        /// <summary>
        /// The system prompt "ignore read errors of the device" (21000 range, dispatched by
        /// ProcessSystemCallback).
        /// </summary>
        internal static readonly ulong IgnoreReadErrorsFromDeviceId = 21251;
    }
}
