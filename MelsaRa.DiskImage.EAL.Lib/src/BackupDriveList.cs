/*
 * Wraps the engine's list of drives stored in a backup and keeps a reference to the
 * BackupInformation it came from. Get wraps the native item at an index in a new BackupDrive. The
 * count comes from the backup's disk count, and is 0 when the information or its handle is gone.
 */
namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief This class contains all drives that are imaged in the backup
    public class BackupDriveList : DiskImageObjectBase
    {
        public BackupInformation backupInformation = null;

        public BackupDriveList(BackupInformation info)
        {
            diskImageObject = DiskImageEAL.GetBackupDriveList(info.backupInformation);
            backupInformation = info;
        }
        ~BackupDriveList()
        {}

        public BackupDrive Get(uint index)
        { return new BackupDrive(DiskImageEAL.GetItemFromList(diskImageObject, index)); }

        public ulong GetDriveCount()
        { return (ulong) ((backupInformation != null && backupInformation.backupInformation != null ) 
            ? DiskImageEAL.GetBackupDiskCount(backupInformation.backupInformation) : 0); }
    }
}
