using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets
{
	/// <summary>Something an erase task overwrites: a whole disk, or a volume or its free space.</summary>
	public abstract class EraseTarget
	{
		/// <summary>The name shown in lists and confirmations.</summary>
		public string DisplayName { get; set; } = string.Empty;

		/// <summary>The size in bytes.</summary>
		public long Size { get; set; }

		/// <summary>The number of the disk it is on; <see cref="Constants.DISKID_NOT_DEFINED"/> when unknown.</summary>
		public int DiskId { get; set; } = Constants.DISKID_NOT_DEFINED;

		public XmlDiskType DiskType { get; set; }

		/// <summary>The device path that opens the whole target for raw writing.</summary>
		public abstract string DevicePath { get; }

		public override string ToString() => DisplayName;
	}

	/// <summary>A whole physical disk.</summary>
	public sealed class DiskTarget : EraseTarget
	{
		/// <summary>The disk's model name.</summary>
		public string DiskName { get; set; } = string.Empty;

		public string SerialNumber { get; set; } = string.Empty;

		/// <summary>The bus the disk is attached by (SATA, NVMe, USB, ...).</summary>
		public string StorageBusType { get; set; } = string.Empty;

		/// <summary>True when the disk holds the running Windows or its boot files.</summary>
		public bool IsOnlyDestructableOffline { get; set; }

		/// <summary>The disk gets one NTFS partition after the erase.</summary>
		public bool FormatAfterErase { get; set; }

		/// <summary>The owner's inventory number, for the erasure record.</summary>
		public string? AssetTag { get; set; }

		/// <summary>What happens to the disk after the erase (reuse, disposal, ...), for the erasure record.</summary>
		public string? Disposition { get; set; }

		/// <summary>The volumes on the disk ("C:\" or "\\?\Volume{...}\"), taken offline before writing.</summary>
		public List<string> VolumePaths { get; } = new List<string>();

		public override string DevicePath => @"\\.\PhysicalDrive" + DiskId;
	}

	/// <summary>A partition with its volume: erased whole, or its free space only.</summary>
	public sealed class PartitionTarget : EraseTarget
	{
		public int PartitionNumber { get; set; }

		/// <summary>The drive letter as "C:"; null without one.</summary>
		public string? VolumeLetter { get; set; }

		/// <summary>The folder the volume is reached by ("C:\" or "\\?\Volume{...}\").</summary>
		public string RootPath { get; set; } = string.Empty;

		public string FileSystem { get; set; } = string.Empty;

		public string Label { get; set; } = string.Empty;

		/// <summary>The byte offset of the partition on its disk.</summary>
		public long Offset { get; set; }

		/// <summary>True for the volume of the running Windows.</summary>
		public bool IsSystemDrive { get; set; }

		/// <summary>True for a partition the running Windows boots from or needs.</summary>
		public bool IsOnlyDestructableOffline { get; set; }

		public override string DevicePath => VolumeLetter is { Length: 2 } ? @"\\.\" + VolumeLetter : Path.TrimEndingDirectorySeparator(RootPath);
	}
}
