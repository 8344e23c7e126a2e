using System;

namespace MelsaRa.DiskStat.FileSystem
{
    /// <summary>
    /// Enumerates a parent's children one at a time, choosing a native, disk-image or backup reader
    /// from the parent's root volume type. Each entry is wrapped as an AbstractFile, typed Folder
    /// or File from the source's directory flag. A reader is created on the first Find call and
    /// then reused, so repeated calls walk one listing until null marks its end. FindOneFile looks
    /// up a single path natively with no enumerator, and Dispose releases the native reader.
    /// </summary>
    public class AbstractFiles : IDisposable
    {
        /// <summary>
        /// Handed to NativeFiles when the native reader is created.
        /// </summary>
        private bool UseGetFileInformationByHandleEx = false;
        protected bool ReadAhead = false;

        private NativeFiles NativeFiles;
        private DiskImageFiles DiskImageFiles;
        private DiskBackupFiles DiskBackupFiles;

        protected bool Disposed = false;

        protected AbstractObject Parent { get; set; }

        public AbstractFiles(AbstractObject parent, bool useGetFileInformationByHandleEx, bool readAhead)
        {
            Parent = parent;
            UseGetFileInformationByHandleEx = useGetFileInformationByHandleEx;
            ReadAhead = readAhead;
        }

        ~AbstractFiles()
        {
            Dispose(false);
        }

        /// <summary>
        /// Image types are tested before backup types. A parent with no root volume, or with a
        /// native or virtual one, falls through to the native reader on the parent's FullPath.
        /// </summary>
        public virtual AbstractFile Find()
        {
            if (Parent?.RootVolume?.IsImageDriveOrContainer == true)
                return FindDiskImage();
            else if (Parent?.RootVolume?.IsBackupDriveOrContainer == true)
                return FindDiskBackup();
            else
                return FindNative();
        }

        private AbstractFile FindNative()
        {
            // Built once; later calls continue the same enumeration rather than restart it.
            if (NativeFiles == null)
                NativeFiles = new NativeFiles(Parent?.FullPath, UseGetFileInformationByHandleEx);
            NativeFile file = NativeFiles.Find();
            if (file == null)
                return null;
            else
                return new AbstractFile(file.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, Parent, file);
        }

        private AbstractFile FindDiskImage()
        {
            if (DiskImageFiles == null)
                DiskImageFiles = new DiskImageFiles(Parent);
            DiskImageFile file = DiskImageFiles.Find();
            if (file == null)
                return null;
            else
                return new AbstractFile(file.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, Parent, file);
        }

        private AbstractFile FindDiskBackup()
        {
            if (DiskBackupFiles == null)
                DiskBackupFiles = new DiskBackupFiles(Parent);

            DiskBackupFile file = DiskBackupFiles.Find();
            if (file == null)
                return null;
            else
                return new AbstractFile(file.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, Parent, file);
        }

        public static AbstractFile FindOneFile(string fullPath, AbstractObject parent, bool useGetFileInformationByHandleEx)
        {
            // Works from the path alone and uses only the native reader, even when the parent sits
            // on an image or backup volume.
            NativeFile file = NativeFiles.FindOneFile(fullPath, useGetFileInformationByHandleEx);
            if (file == null)
                return null;
            else
                return new AbstractFile(file.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, parent, file);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeat calls return early because of Disposed. Only the native reader is released. The
        /// finalizer path, with disposing false, touches no managed object and just sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
                return;

            if (disposing)
            {
                if (NativeFiles != null)
                    NativeFiles.Dispose();
            }
            Disposed = true;
        }
    }
}
