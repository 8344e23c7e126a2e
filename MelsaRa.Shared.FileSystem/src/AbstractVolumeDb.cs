/*
 * Represents a volume loaded from an analysis database: it is marked virtual, and at construction
 * its descriptive fields are copied from a VirtualDrive, including the database path used later to
 * open the folder listing.
 */
namespace MelsaRa.Shared.FileSystem
{
    public class AbstractVolumeDb : AbstractVolume
    {
        public AbstractVolumeDb(AbstractObject parent, VirtualDrive virtualDrive) : base(parent)
        {
            AbstractType = AbstractType.Virtual;

            Init(virtualDrive);
        }

        /// <summary>
        /// virtualDrive must not be null; a null argument throws on the first property read.
        /// </summary>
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
            DatabasePath = virtualDrive.DatabasePath;
            DateCreated = virtualDrive.DateCreated;
        }
    }
}
