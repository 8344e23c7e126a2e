/*
 * Describes one volume node built from a native drive, a disk-image or backup container file, or a
 * drive inside one of them. Each public constructor sets AbstractType to the source kind and then
 * copies the source's fields through the matching Init overload. IsValid and IsSameDevice check
 * native volumes against the live drive and image or backup volumes against the file at
 * DatabasePath. Refresh reloads the drive figures from the live system drive named by Name.
 */
using MelsaRa.DiskImage.EAL.Lib;

using System;
using System.Collections.Generic;
using System.IO;

namespace MelsaRa.Shared.FileSystem
{
  public class AbstractVolume : AbstractObject
  {
	public long ID { get; set; }
	public string VolumeLabel { get; set; } = string.Empty;
	public DriveType DriveType { get; set; } = DriveType.Unknown;
	public bool IsReady { get; set; } = false;
	public long TotalSize { get; set; }
	public long AvailableFreeSpace { get; set; }
	/// <summary>
	/// There is no clamping: a TotalSize of 500 and an AvailableFreeSpace of 120 give 380, and a
	/// free figure above the total gives a negative result.
	/// </summary>
	public long UsedSpace => TotalSize - AvailableFreeSpace;
	public bool IsFixed => DriveType == DriveType.Fixed && !IsRemovable;
	public bool IsNetwork => DriveType == DriveType.Network;
	public bool IsRemovable => DriveType == DriveType.Removable;
	public string NetworkShare { get; set; } = string.Empty;
	public string NetworkPath { get; set; } = string.Empty;
	public string SerialNo { get; set; } = string.Empty;
	public string MachineName { get; set; } = string.Empty;
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0032:AutoProperty verwenden", Justification = "<Ausstehend>")]
	DateTime? _DateCreated = null;
	public DateTime? DateCreated { get => _DateCreated; set => _DateCreated = value; }


	public DiskImageFileSystem VolumeFilesystem { get; set; } = null;
	public DiskImageEAL.FileSystemType? FileSystem { get; set; }
	/// <summary>
	/// Only image container and image drive sources set this; otherwise it stays null.
	/// </summary>
	public List<string> ExclusionList { get; set; }

	/// <summary>
	/// Holds the source's ImageFilePath for image and backup volumes and stays empty for native
	/// ones.
	/// </summary>
	public string DatabasePath { get; set; } = string.Empty;

	/// <summary>
	/// For subclasses. It leaves every field at its default, including AbstractType Native.
	/// </summary>
	protected AbstractVolume(AbstractObject parent) : base(AbstractObjectType.Volume, parent) { }

	public AbstractVolume(AbstractObject parent, NativeDrive nativeDrive) : base(AbstractObjectType.Volume, parent)
	{
	  AbstractType = AbstractType.Native;
	  Init(nativeDrive);
	}
	public AbstractVolume(AbstractObject parent, DiskImageContainerFile imageFile) : base(AbstractObjectType.Volume, parent)
	{
	  AbstractType = AbstractType.ImageContainer;
	  Init(imageFile);
	}
	public AbstractVolume(AbstractObject parent, DiskImageDrive drive) : base(AbstractObjectType.Volume, parent)
	{
	  AbstractType = AbstractType.ImageDrive;
	  Init(drive);
	}
	public AbstractVolume(AbstractObject parent, DiskBackupContainerFile backupFile) : base(AbstractObjectType.Volume, parent)
	{
	  AbstractType = AbstractType.BackupContainer;
	  Init(backupFile);
	}
	public AbstractVolume(AbstractObject parent, DiskBackupDrive drive) : base(AbstractObjectType.Volume, parent)
	{
	  AbstractType = AbstractType.BackupDrive;
	  Init(drive);
	}

	public bool IsValid
	{
	  get
	  {
		// Native asks the live drive whether it is ready. Virtual, ImageDrive and BackupDrive
		// require the file at DatabasePath to exist. Any other type, ImageContainer and
		// BackupContainer included, yields false.
		switch (AbstractType)
		{
		  case AbstractType.Native:
			// DriveInfo throws ArgumentException when Name is not a valid drive name, so this
			// getter can throw for native volumes.
			var driveInfo = new DriveInfo(Name);
			return driveInfo?.IsReady ?? false;
		  case AbstractType.Virtual:
			return File.Exists(DatabasePath);
		  case AbstractType.ImageDrive:
			return File.Exists(DatabasePath);
		  case AbstractType.BackupDrive:
			return File.Exists(DatabasePath);
		}
		return false;
	  }
	}

	public void Refresh()
	{
	  // Reads the live drive whatever the AbstractType is, overwriting only the fields the native
	  // Init sets. DatabasePath, DateCreated and the filesystem fields keep their values.
	  Init(new NativeDrive(new DriveInfo(Name)));
	}

	public bool IsSameDevice(AbstractVolume otherDevice)
	{
	  // A null other, or any mismatch in drive type, name or source type, means different devices.
	  var isSameDevice = otherDevice != null && DriveType == otherDevice.DriveType && Name == otherDevice.Name && AbstractType == otherDevice.AbstractType;
	  if (isSameDevice)
	  {
		// Two image volumes both named "D:\" but loaded from different image files differ here
		// through DatabasePath.
		if (IsVirtual || IsImageDriveOrContainer || IsBackupDriveOrContainer)
		{
		  isSameDevice = DatabasePath == otherDevice?.DatabasePath;
		}
	  }
	  return isSameDevice;
	}

	private void Init(NativeDrive nativeDrive)
	{
	  Name = nativeDrive.Name;
	  DriveType = nativeDrive.DriveType;
	  VolumeLabel = nativeDrive.VolumeLabel;
	  IsReady = nativeDrive.IsReady;
	  TotalSize = nativeDrive.TotalSize;
	  AvailableFreeSpace = nativeDrive.AvailableFreeSpace;
	  MachineName = nativeDrive.MachineName;
	  // Null serial and network values become empty strings for native drives; the image and
	  // backup Init overloads copy them as they come, nulls included.
	  SerialNo = nativeDrive.SerialNo ?? "";
	  NetworkShare = nativeDrive.NetworkShare ?? "";
	  NetworkPath = nativeDrive.NetworkPath ?? "";
	}
	private void Init(DiskImageContainerFile drive)
	{
	  Name = drive.Name;
	  DriveType = drive.DriveType;
	  VolumeLabel = drive.VolumeLabel;
	  IsReady = drive.IsReady;
	  TotalSize = drive.TotalSize;
	  AvailableFreeSpace = drive.AvailableFreeSpace;
	  MachineName = drive.MachineName;
	  SerialNo = drive.SerialNo;
	  NetworkShare = drive.NetworkShare;
	  NetworkPath = drive.NetworkPath;
	  DatabasePath = drive.ImageFilePath;
	  DateCreated = drive.DateCreated;
	  VolumeFilesystem = drive.VolumeFilesystem;
	  ExclusionList = drive.ExclusionList;
	  FileSystem = drive.FileSystem;
	}
	private void Init(DiskImageDrive drive)
	{
	  Name = drive.Name;
	  DriveType = drive.DriveType;
	  VolumeLabel = drive.VolumeLabel;
	  IsReady = drive.IsReady;
	  TotalSize = drive.TotalSize;
	  AvailableFreeSpace = drive.AvailableFreeSpace;
	  MachineName = drive.MachineName;
	  SerialNo = drive.SerialNo;
	  NetworkShare = drive.NetworkShare;
	  NetworkPath = drive.NetworkPath;
	  DatabasePath = drive.ImageFilePath;
	  DateCreated = drive.DateCreated;
	  VolumeFilesystem = drive.VolumeFilesystem;
	  ExclusionList = drive.ExclusionList;
	  FileSystem = drive.FileSystem;
	}
	/// <summary>
	/// Backup sources copy neither ExclusionList nor FileSystem, so both stay null for backup
	/// volumes.
	/// </summary>
	private void Init(DiskBackupContainerFile drive)
	{
	  Name = drive.Name;
	  DriveType = drive.DriveType;
	  VolumeLabel = drive.VolumeLabel;
	  IsReady = drive.IsReady;
	  TotalSize = drive.TotalSize;
	  AvailableFreeSpace = drive.AvailableFreeSpace;
	  MachineName = drive.MachineName;
	  SerialNo = drive.SerialNo;
	  NetworkShare = drive.NetworkShare;
	  NetworkPath = drive.NetworkPath;
	  DatabasePath = drive.ImageFilePath;
	  DateCreated = drive.DateCreated;
	  VolumeFilesystem = drive.VolumeFilesystem;
	}
	private void Init(DiskBackupDrive drive)
	{
	  Name = drive.Name;
	  DriveType = drive.DriveType;
	  VolumeLabel = drive.VolumeLabel;
	  IsReady = drive.IsReady;
	  TotalSize = drive.TotalSize;
	  AvailableFreeSpace = drive.AvailableFreeSpace;
	  MachineName = drive.MachineName;
	  SerialNo = drive.SerialNo;
	  NetworkShare = drive.NetworkShare;
	  NetworkPath = drive.NetworkPath;
	  DatabasePath = drive.ImageFilePath;
	  DateCreated = drive.DateCreated;
	  VolumeFilesystem = drive.VolumeFilesystem;
	}
  }
}
