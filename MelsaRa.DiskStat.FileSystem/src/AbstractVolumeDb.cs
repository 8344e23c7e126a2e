/*
 * Represents a volume recorded in an analysis database, filling the volume's properties from a
 * VirtualDrive and marking it virtual.
 */
namespace MelsaRa.DiskStat.FileSystem
{
    public class AbstractVolumeDb : AbstractVolume
    {
        public AbstractVolumeDb(AbstractObject? parent, VirtualDrive virtualDrive) : base(parent)
        {
            AbstractType = AbstractType.Virtual;

            Init(virtualDrive);
        }

        private void Init(VirtualDrive virtualDrive)
        {
            Name = virtualDrive.Name;
            DriveType = virtualDrive.DriveType;
            VolumeLabel = virtualDrive.VolumeLabel;
            IsReady = virtualDrive.IsReady;
            TotalSize = virtualDrive.TotalSize;
            AvailableFreeSpace = virtualDrive.AvailableFreeSpace;
            MachineName = virtualDrive.MachineName;
            SerialNo = virtualDrive.SerialNo;
            NetworkShare = virtualDrive.NetworkShare;
            NetworkPath = virtualDrive.NetworkPath;
            // DatabasePath is kept so that file lookups under this volume can reopen the same
            // database file through RootVolume.
            DatabasePath = virtualDrive.DatabasePath;
            DateCreated = virtualDrive.DateCreated;
        }
    }
}
