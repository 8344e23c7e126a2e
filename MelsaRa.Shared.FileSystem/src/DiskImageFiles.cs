/*
 * Lazily lists the entries of one folder inside a disk image volume and returns them one per Find
 * call. The first call reads the folder through DiskImageProcessing into a stack, and later calls
 * pop from it. Dispose only drops the stack.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MelsaRa.Shared.FileSystem
{
    using Lib.Base.Logging;
    using MelsaRa.Shared.FileSystem.DiskImage;

    public class DiskImageFiles : IDisposable
    {
        private readonly AbstractObject Parent;

        private Stack<DiskImageFile>? DiskImageFileList = null;

        private bool Disposed = false;

        public DiskImageFiles(AbstractObject parent)
        {
            Parent = parent;
        }

        ~DiskImageFiles()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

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

        public DiskImageFile? Find()
        {
            if (DiskImageFileList == null)
            {
                if (Parent?.RootVolume?.VolumeFilesystem != null)
                {
                    // The root volume's exclusion list is applied only when the parent is an image
                    // drive or container; otherwise null is passed. The root volume path and the
                    // parent path are also passed to the read.
                    DiskImageProcessing diskImageProcessing = new DiskImageProcessing(Parent.RootVolume.VolumeFilesystem, Parent.IsImageDriveOrContainer ? Parent.RootVolume.ExclusionList : null, Parent.RootVolume.FullPath);
                    DiskImageFileList = diskImageProcessing.ReadFolder(Parent.ObjectID, Parent.FullPath);
                }
            }

            DiskImageFile? ret = null;

            if (DiskImageFileList?.Count > 0)
            {
                // Entries come out in the reverse of their push order. Once the stack is empty,
                // Find returns null, and the folder is not read again.
                ret = DiskImageFileList.Pop();
            }

            return ret;
        }
    }
}
