/*
 * Enumerates a folder's children, one per Find call, choosing the source by the parent's root
 * volume. Virtual volumes are served by a VirtualFiles reader, created lazily on the first call;
 * other volumes fall through to the base enumeration. Each virtual row becomes an AbstractFileDb
 * typed Folder or File by its directory attribute. The reader is kept across calls so its position
 * persists, and it is disposed with this object.
 */
namespace MelsaRa.Shared.FileSystem
{
    public class AbstractFilesDb : AbstractFiles
    {
        private VirtualFiles VirtualFiles = null;

        public AbstractFilesDb(AbstractObject parent, bool useGetFileInformationByHandleEx, bool readAhead) : base(parent, useGetFileInformationByHandleEx, readAhead)
        {
            // do nothing
        }

        public override AbstractFile Find()
        {
            // A missing parent or root volume counts as not virtual.
            if (Parent?.RootVolume?.IsVirtual ?? false)
            {
                return FindVirtual();
            }
            else
                return base.Find();
        }

        private AbstractFile FindVirtual()
        {
            if (VirtualFiles == null)
            {
                VirtualFiles = new VirtualFiles(Parent, ReadAhead);
            }

            VirtualFile virtualFile = VirtualFiles.Find();

            // Null marks the end of the listing for the caller.
            if (virtualFile == null)
            {
                return null;
            }
            else
            {
                AbstractFileDb abstractFile = new AbstractFileDb(virtualFile.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, Parent, virtualFile);
                return abstractFile;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (Disposed) return;
            if (disposing)
            {
                if (VirtualFiles != null)
                {
                    VirtualFiles.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
