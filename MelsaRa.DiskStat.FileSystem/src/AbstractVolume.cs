/*
 * Represents one volume in the tree: a live drive, a disk-image container or a drive inside one,
 * or a backup container or drive. Each kind is built by a constructor that sets AbstractType and
 * copies the source's fields through a matching Init overload. Image and backup volumes also
 * record their image file path in DatabasePath, which IsValid and IsSameDevice consult. Refresh
 * re-reads a drive live by name, and IsValid checks whether the backing drive or file is still
 * there.
 */
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskStat.FileSystem
{
    public class AbstractVolume : AbstractObject
    {
        public long ID { get; set; }
        public string VolumeLabel { get; set; } = string.Empty;
        public string NetworkShare { get; set; } = string.Empty;
        public string NetworkPath { get; set; } = string.Empty;
        public DriveType DriveType { get; set; }
        public string SerialNo { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public bool IsReady { get; set; }
        public long TotalSize { get; set; }
        public long AvailableFreeSpace { get; set; }
        /// <summary>
        /// Derived on each read: TotalSize 500 and AvailableFreeSpace 120 give 380.
        /// </summary>
        public long UsedSpace => TotalSize - AvailableFreeSpace;
        public bool IsFixed => DriveType == DriveType.Fixed && !IsRemovable;
        public bool IsNetwork => DriveType == DriveType.Network;
        public bool IsRemovable => DriveType == DriveType.Removable;
        public string DatabasePath { get; set; } = string.Empty;
        public DateTime? DateCreated { get; set; }
        public DiskImageFileSystem VolumeFilesystem { get; set; }
        public DiskImageEAL.FileSystemType? FileSystem { get; set; }
        public List<string> ExclusionList { get; set; }

        /// <summary>
        /// Lets derived types build a volume with AbstractType and all fields at their initial
        /// values.
        /// </summary>
        protected AbstractVolume(AbstractObject parent) : base(AbstractObjectType.Volume, parent)
        {
        }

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

        /// <summary>
        /// Native volumes ask DriveInfo for readiness on every read. Virtual, image-drive and
        /// backup-drive volumes only check that the DatabasePath file exists. ImageContainer and
        /// BackupContainer volumes reach the default branch and report false.
        /// </summary>
        public bool IsValid
        {
            get
            {
                switch (AbstractType)
                {
                    case AbstractType.Native:
                        return new DriveInfo(Name)?.IsReady ?? false;
                    case AbstractType.Virtual:
                        return File.Exists(DatabasePath);
                    case AbstractType.ImageDrive:
                        return File.Exists(DatabasePath);
                    case AbstractType.BackupDrive:
                        return File.Exists(DatabasePath);
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Rebuilds from a live DriveInfo on Name whatever the AbstractType, overwriting sizes,
        /// label and network fields. DatabasePath and the image fields are left as they were, since
        /// the native Init does not set them.
        /// </summary>
        public void Refresh()
        {
            Init(new NativeDrive(new DriveInfo(Name)));
        }

        /// <summary>
        /// Two volumes match when drive type, name and AbstractType agree. For virtual, image and
        /// backup volumes, DatabasePath must also agree, since drives from different image files
        /// can share a name. A null argument gives false.
        /// </summary>
        public bool IsSameDevice(AbstractVolume otherDevice)
        {
            bool sameDevice = otherDevice != null && DriveType == otherDevice.DriveType && Name == otherDevice.Name && AbstractType == otherDevice.AbstractType;
            if (sameDevice)
            {
                if (IsVirtual || IsImageDriveOrContainer || IsBackupDriveOrContainer)
                    sameDevice = DatabasePath == otherDevice?.DatabasePath;
            }
            return sameDevice;
        }

        /// <summary>
        /// Serial number and network strings are coalesced to empty so these properties keep their
        /// non-null defaults; the other overloads copy values as they come.
        /// </summary>
        private void Init(NativeDrive nativeDrive)
        {
            Name = nativeDrive.Name;
            DriveType = nativeDrive.DriveType;
            VolumeLabel = nativeDrive.VolumeLabel;
            IsReady = nativeDrive.IsReady;
            TotalSize = nativeDrive.TotalSize;
            AvailableFreeSpace = nativeDrive.AvailableFreeSpace;
            MachineName = nativeDrive.MachineName;
            SerialNo = nativeDrive.SerialNo ?? string.Empty;
            NetworkShare = nativeDrive.NetworkShare ?? string.Empty;

            NetworkPath = nativeDrive.NetworkPath ?? string.Empty;
        }

        /// <summary>
        /// A container built in AbstractVolumes has only Name and ImageFilePath set, so the other
        /// copied fields carry that object's defaults.
        /// </summary>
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
        /// Backup sources supply no exclusion list or file-system type, so ExclusionList and
        /// FileSystem stay null here and in the backup-drive overload.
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
