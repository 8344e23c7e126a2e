/*
 * Owns a native file-system handle opened from a backup and frees it through Dispose or the
 * finalizer. ExtractFile returns ErrorInvalidHandle when no handle is set. Otherwise it runs the
 * engine extraction with the shared status and callback delegates and passes the result through
 * CheckSilentEngineError.
 */
namespace MelsaRa.DiskImage.EAL.Lib
{
    public class BackupFileSystem : DiskImageFileSystem, IDisposable
    {
        ~BackupFileSystem()
        {
            FreeFileSystem();
        }

        public void Dispose()
        {
            FreeFileSystem();
            GC.SuppressFinalize(this);
        }

        public override uint ExtractFile(long objectId, string destination)
        {
            if (fileSystem == IntPtr.Zero)
                return ErrorInvalidHandle;
            uint result = DiskImageEAL.ExtractFileFromBackup(fileSystem,
                objectId, destination, DiskImageEAL.CommunicateStatus, DiskImageEAL.CommunicateCallback);
            return DiskImageEAL.CheckSilentEngineError("ExtractFileFromBackup", result);
        }
    }
}
