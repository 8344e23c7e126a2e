namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// DiskImageEAL derives from NativeMethods, so its partials call the engine entry points by
    /// their own names. The static wrappers here are the engine calls other assemblies make.
    /// </summary>
    public partial class DiskImageEAL : NativeMethods
    {
        /// <summary>
        /// The system prompt "ignore read errors of the device" (21000 range, dispatched by
        /// ProcessSystemCallback).
        /// </summary>
        internal static readonly ulong IgnoreReadErrorsFromDeviceId = 21251;

        /// <summary>The error the engine recorded for its last failed call.</summary>
        public static new EngineErrors GetEngineError() => NativeMethods.GetEngineError();

        /// <summary>The NTSTATUS class of the engine's last failed call.</summary>
        public static new NtStatusErrors GetNTSTATUS() => NativeMethods.GetNTSTATUS();

        /// <summary>
        /// The root entry (a FILESYSTEM_ENTRY followed by its name) of an image volume's file
        /// system; release it with FreeEntry.
        /// </summary>
        public static new IntPtr GetFileSystemRootEntry(IntPtr fileSystem) => NativeMethods.GetFileSystemRootEntry(fileSystem);

        /// <summary>The root entry of a backup's file tree; release it with FreeEntry.</summary>
        public static new IntPtr GetBackupFileTreeRootEntry(IntPtr fileSystem) => NativeMethods.GetBackupFileTreeRootEntry(fileSystem);

        public static new bool HasChildren(IntPtr fileSystem, long objectId) => NativeMethods.HasChildren(fileSystem, objectId);

        /// <summary>The first child entry of objectId, or zero; release it with FreeEntry.</summary>
        public static new IntPtr GetFirstChild(IntPtr fileSystem, long objectId) => NativeMethods.GetFirstChild(fileSystem, objectId);

        /// <summary>The next sibling entry of objectId, or zero at the end; release it with FreeEntry.</summary>
        public static new IntPtr GetSibling(IntPtr fileSystem, long objectId) => NativeMethods.GetSibling(fileSystem, objectId);

        /// <summary>Releases an object the engine handed out (information, file system, list).</summary>
        public static new void FreeEalPointer(IntPtr pointer) => NativeMethods.FreeEalPointer(pointer);
    }
}
