/*
 * Adds disposal and extraction to DiskImageFileSystem: the native file system is freed by Dispose
 * or by the finalizer.
 */
using static MelsaRa.DiskImage.EAL.Lib.DiskImageEAL;
using static MelsaRa.DiskImage.EAL.Lib.NativeMethods;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class ImageFileSystem : DiskImageFileSystem, IDisposable
    {
        ~ImageFileSystem()
        {
            FreeFileSystem();
        }

        public virtual void Dispose()
        {
            FreeFileSystem();
            GC.SuppressFinalize(this);
        }

        public override UInt32 ExtractFile(long objectId, string destination)
        {
            // With a zero handle, returns code 6 without calling native code.
            if (fileSystem == IntPtr.Zero) return 6;
            return ExtractFileFromImage(fileSystem, objectId, destination);
        }
    }
}
