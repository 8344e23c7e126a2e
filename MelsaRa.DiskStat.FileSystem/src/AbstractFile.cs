/*
 * Describes one file or folder entry under a volume, and exposes its attribute bits as boolean
 * properties. It copies name, times, attributes and both sizes from a native, disk-image or backup
 * source object. Each source-specific constructor sets AbstractType to match its source, and
 * AbstractFiles later routes reads on those volume-type flags. Image and backup entries also carry
 * the source's ObjectID, while native entries keep the inherited default of -1.
 */
using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.DiskStat.FileSystem
{
    public class AbstractFile : AbstractObject
    {
        public DateTime CreationTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Size { get; set; }
        public long SizeOnDisk { get; set; }
        public FileAttributes FileAttributes { get; set; }
        public bool IsDirectory => FileAttributes.HasFlag(FileAttributes.Directory);
        public bool IsReparsePoint => FileAttributes.HasFlag(FileAttributes.ReparsePoint);
        public bool IsEncrypted => FileAttributes.HasFlag(FileAttributes.Encrypted);
        public bool IsCompressed => FileAttributes.HasFlag(FileAttributes.Compressed);
        public bool IsSparseFile => FileAttributes.HasFlag(FileAttributes.SparseFile);
        /// <summary>
        /// The recall-on-data-access bit has no member in System.IO.FileAttributes, so it is tested
        /// by masking the raw integer; any non-zero result means the bit is set.
        /// </summary>
        public bool IsAvailableOnlineOnly => ((int)FileAttributes & (int)Attribute.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) > 0;
        public bool IsHidden => FileAttributes.HasFlag(FileAttributes.Hidden);

        /// <summary>
        /// Leaves AbstractType at its default, Name empty, and all times, sizes and attributes at
        /// their default values.
        /// </summary>
        public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent) : base(abstractObjectType, parent)
        {
        }

        /// <summary>
        /// A null nativeFile still gives a Native-typed entry, but with an empty name and zero
        /// sizes.
        /// </summary>
        public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent, NativeFile nativeFile) : base(abstractObjectType, parent)
        {
            AbstractType = AbstractType.Native;
            if (nativeFile != null)
            {
                Name = nativeFile.Name;
                LastWriteTime = nativeFile.LastWriteTime;
                CreationTime = nativeFile.CreationTime;
                FileAttributes = nativeFile.FileAttributes;
                Size = nativeFile.Size;
                SizeOnDisk = nativeFile.SizeOnDisk;
            }
        }

        /// <summary>
        /// Marks the entry as ImageDrive and also takes the source's ObjectID, which the native
        /// constructor does not copy.
        /// </summary>
        public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent, DiskImageFile diskImageFile) : base(abstractObjectType, parent)
        {
            AbstractType = AbstractType.ImageDrive;
            if (diskImageFile != null)
            {
                Name = diskImageFile.Name;
                LastWriteTime = diskImageFile.LastWriteTime;
                CreationTime = diskImageFile.CreationTime;
                FileAttributes = diskImageFile.FileAttributes;
                Size = diskImageFile.Size;
                SizeOnDisk = diskImageFile.SizeOnDisk;
                ObjectID = diskImageFile.ObjectID;
            }
        }

        /// <summary>
        /// Copies the same fields as the image constructor, but tags the entry BackupDrive.
        /// </summary>
        public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent, DiskBackupFile diskImageFile) : base(abstractObjectType, parent)
        {
            AbstractType = AbstractType.BackupDrive;
            if (diskImageFile != null)
            {
                Name = diskImageFile.Name;
                LastWriteTime = diskImageFile.LastWriteTime;
                CreationTime = diskImageFile.CreationTime;
                FileAttributes = diskImageFile.FileAttributes;
                Size = diskImageFile.Size;
                SizeOnDisk = diskImageFile.SizeOnDisk;
                ObjectID = diskImageFile.ObjectID;
            }
        }

        /// <summary>
        /// Raw Windows attribute bits that System.IO.FileAttributes does not name;
        /// IsAvailableOnlineOnly masks against one of them.
        /// </summary>
        private enum Attribute
        {
            FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x00040000,
            FILE_ATTRIBUTE_UNPINNED = 0x00100000,
            FILE_ATTRIBUTE_PINNED = 0x00080000,
            FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000
        }
    }
}
