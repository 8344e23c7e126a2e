/*
 * Builds a virtual file-system entry that, when a database row is supplied, takes its name,
 * timestamps, attributes and both sizes from that row instead of from disk.
 */
using MelsaRa.Shared.FileSystem.Database;
using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    public class AbstractFileDb : AbstractFile
    {
        public AbstractFileDb(AbstractObjectType abstractObjectType, AbstractObject parent, VirtualFile virtualFile) : base(abstractObjectType, parent)
        {
            AbstractType = AbstractType.Virtual;

            // A null row leaves the base-class defaults in place.
            if (virtualFile != null)
            {
                Name = SharedNames.Share(virtualFile.Name);
                LastWriteTime = virtualFile.LastWriteTime;
                CreationTime = virtualFile.CreationTime;
                FileAttributes = virtualFile.FileAttributes;
                Size = virtualFile.Size;
                SizeOnDisk = virtualFile.SizeOnDisk;
            }
        }
    }
}
