/*
 * Lazily lists the entries of one folder inside a backup volume and hands them out one at a time.
 * The first Find call reads the folder identified by Parent.ObjectID through DiskBackupProcessing
 * into a stack, and each call pops one entry. Disposing only drops the stack reference.
 */
using MelsaRa.Shared.FileSystem.DiskImage;
using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.FileSystem
{
    using MelsaRa.DiskImage.EAL.Lib;

    using MelsaRa.Shared.Lib.Base.Logging;

    public class DiskBackupFiles : IDisposable
    {
        private readonly AbstractObject Parent;

        private Stack<DiskBackupFile>? DiskImageFileList = null;

        private bool Disposed = false;

        public DiskBackupFiles(AbstractObject parent)
        {
            Parent = parent;
        }

        ~DiskBackupFiles()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Nothing unmanaged is held, so the finalizer path has nothing to release; repeated calls
        /// return at the Disposed check.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
                return;

            if (disposing)
            {
                if (DiskImageFileList != null)
                {
                    DiskImageFileList = null;
                }
            }

            Disposed = true;
        }

        /// <summary>
        /// If the parent has no root volume filesystem, the stack stays null, so every call tries
        /// the read again and returns null. Entries come out in the reverse of the order ReadFolder
        /// pushed them, and null marks the end.
        /// </summary>
        public DiskBackupFile? Find()
        {
            if (DiskImageFileList == null)
            {
                if (Parent?.RootVolume?.VolumeFilesystem != null)
                {
                    var diskImageProcessing = new DiskBackupProcessing(Parent.RootVolume.VolumeFilesystem);
                    DiskImageFileList = diskImageProcessing.ReadFolder(Parent.ObjectID);
                }
            }

            DiskBackupFile? ret = null;

            if (DiskImageFileList?.Count > 0)
            {
                ret = DiskImageFileList.Pop();
            }

            return ret;
        }
    }
}
