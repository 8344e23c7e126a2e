/*
 * Builds a file or directory entry for a virtual volume from a VirtualFile record read from an
 * analysis database, copying its name, times, attributes and sizes.
 */
using MelsaRa.Shared.Lib.Base.Logging;
using System.Data.Common;

namespace MelsaRa.DiskStat.FileSystem
{
    public class AbstractFileDb : AbstractFile
    {
        public AbstractFileDb(AbstractObjectType abstractObjectType, AbstractObject parent, VirtualFile virtualFile) : base(abstractObjectType, parent)
        {
            AbstractType = AbstractType.Virtual;

            // A null record leaves only the object type, parent and virtual marker set.
            if (virtualFile != null)
            {
                Name = virtualFile.Name;
                LastWriteTime = virtualFile.LastWriteTime;
                CreationTime = virtualFile.CreationTime;
                FileAttributes = virtualFile.FileAttributes;
                Size = virtualFile.Size;
                SizeOnDisk = virtualFile.SizeOnDisk;
            }
        }
    }
}
