/*
 * Enumerates a folder's children and switches to stored analysis data when the root volume is
 * virtual. Each Find call then returns the next entry wrapped in an AbstractFileDb, or null when
 * none remain. The VirtualFiles reader behind it is created on the first call and disposed with
 * this object.
 */
namespace MelsaRa.DiskStat.FileSystem
{
    public class AbstractFilesDb : AbstractFiles
    {
        private VirtualFiles VirtualFiles;

        public AbstractFilesDb(AbstractObject parent, bool useGetFileInformationByHandleEx, bool readAhead) : base(parent, useGetFileInformationByHandleEx, readAhead)
        {
        }

        public override AbstractFile? Find()
        {
            if (Parent?.RootVolume?.IsVirtual ?? false)
            {
                return FindVirtual();
            }

            return base.Find();
        }

        private AbstractFile? FindVirtual()
        {
            VirtualFiles ??= new VirtualFiles(Parent!, ReadAhead);
            var nextFile = VirtualFiles.Find();

            // The entry's Directory attribute decides whether it becomes a Directory or a File
            // object.
            return nextFile == null ? null : new AbstractFileDb(nextFile.IsDirectory ? AbstractObjectType.Directory : AbstractObjectType.File, Parent!, nextFile);
        }

        protected override void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }

            if (disposing)
            {
                // dispose managed objects
                if (VirtualFiles != null)
                {
                    VirtualFiles.Dispose();
                }
            }

            base.Dispose(disposing);
        }

    }
}
