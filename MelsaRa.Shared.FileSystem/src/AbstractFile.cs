/*
 * Wraps one file or folder entry from a native, disk-image, backup or archive source in a single
 * common shape. Each sourced constructor sets AbstractType to the source kind. When the source
 * entry is not null, the constructor also copies its name, times, attributes and sizes, and image
 * and backup sources carry their ObjectID as well. The Is... properties read bits from
 * FileAttributes, and the nested Attribute enum supplies bits that are tested by raw value.
 */
using System;
using System.IO;

using static MelsaRa.Shared.Lib.Base.FileEx.FileOps;

namespace MelsaRa.Shared.FileSystem
{
  /// <summary>
  /// A file or folder node whose metadata is copied once at construction from a source entry and
  /// then kept in settable properties.
  /// </summary>
  public class AbstractFile : AbstractObject
  {
	/// <summary>
	/// Raw attribute bits for integer masking; IsAvailableOnlineOnly tests one of them directly
	/// instead of going through FileAttributes.HasFlag.
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Benennungsstile", Justification = "<Ausstehend>")]
	[Flags]
	enum Attribute
	{
	  FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x0004_0000,
	  FILE_ATTRIBUTE_UNPINNED = 0x0010_0000,	// 1048576
	  FILE_ATTRIBUTE_PINNED = 0x0008_0000,
	  FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x0040_0000
	}

	/// <summary>
	/// Takes no source entry, so Name stays empty and sizes and times stay at their defaults.
	/// AbstractType and ObjectID keep the base defaults, Native and -1.
	/// </summary>
	public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent = null) : base(abstractObjectType, parent) { }

	public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent, NativeFile nativeFile) : base(abstractObjectType, parent)
	{
	  // Set before the null check, so a null nativeFile still yields a Native-typed entry with an
	  // empty name and zero sizes.
	  AbstractType = AbstractType.Native;
	  if (nativeFile != null)
	  {
		Name = SharedNames.Share(nativeFile.Name);
		LastWriteTime = nativeFile.LastWriteTime;
		CreationTime = nativeFile.CreationTime;
		FileAttributes = nativeFile.FileAttributes;
		Size = nativeFile.Size;
		SizeOnDisk = nativeFile.SizeOnDisk;
	  }
	}

	public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent, DiskImageFile diskImageFile) : base(abstractObjectType, parent)
	{
	  AbstractType = AbstractType.ImageDrive;
	  if (diskImageFile != null)
	  {
		Name = SharedNames.Share(diskImageFile.Name);
		LastWriteTime = diskImageFile.LastWriteTime;
		CreationTime = diskImageFile.CreationTime;
		FileAttributes = diskImageFile.FileAttributes;
		Size = diskImageFile.Size;
		SizeOnDisk = diskImageFile.SizeOnDisk;

		// Only image and backup sources copy ObjectID; native and archive entries keep -1.
		ObjectID = diskImageFile.ObjectID;
	  }
	}

	public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent, DiskBackupFile diskImageFile) : base(abstractObjectType, parent)
	{
	  AbstractType = AbstractType.BackupDrive;
	  if (diskImageFile != null)
	  {
		Name = SharedNames.Share(diskImageFile.Name);
		LastWriteTime = diskImageFile.LastWriteTime;
		CreationTime = diskImageFile.CreationTime;
		FileAttributes = diskImageFile.FileAttributes;
		Size = diskImageFile.Size;
		SizeOnDisk = diskImageFile.SizeOnDisk;

		ObjectID = diskImageFile.ObjectID;
	  }
	}

	public AbstractFile(AbstractObjectType abstractObjectType, AbstractObject parent, ArchiveFile archiveFile) : base(abstractObjectType, parent)
	{
	  AbstractType = AbstractType.Archive;
	  if (archiveFile != null)
	  {
		Name = SharedNames.Share(archiveFile.Name);
		LastWriteTime = archiveFile.LastWriteTime;
		CreationTime = archiveFile.CreationTime;
		FileAttributes = archiveFile.FileAttributes;
		Size = archiveFile.Size;
		SizeOnDisk = archiveFile.SizeOnDisk;
	  }
	}

	public DateTime CreationTime { get; set; }
	public DateTime LastWriteTime { get; set; }
	public long Size { get; set; }
	public long SizeOnDisk { get; set; }
	public FileAttributes FileAttributes { get; set; }

	/// <summary>
	/// The Folder or File role is chosen by AbstractFiles from the source entry, while this
	/// property rereads the copied attribute bits.
	/// </summary>
	public bool IsDirectory => FileAttributes.HasFlag(FileAttributes.Directory);
	public bool IsReparsePoint => FileAttributes.HasFlag(FileAttributes.ReparsePoint);
	public bool IsEncrypted => FileAttributes.HasFlag(FileAttributes.Encrypted);
	public bool IsCompressed => FileAttributes.HasFlag(FileAttributes.Compressed);
	public bool IsSparseFile => FileAttributes.HasFlag(FileAttributes.SparseFile);
	/// <summary>
	/// Masks the raw int instead of using HasFlag. The bit lies below the sign bit, so any set
	/// result is positive. Example: 0x0040_0020 &amp; 0x0040_0000 = 0x0040_0000, which is &gt; 0,
	/// so the result is true.
	/// </summary>
	public bool IsAvailableOnlineOnly => (((int)FileAttributes) & (int)Attribute.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) > 0;
	public bool IsHidden => FileAttributes.HasFlag(FileAttributes.Hidden);
  }
}
