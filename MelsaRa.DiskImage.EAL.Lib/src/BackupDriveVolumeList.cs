namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief This class contains all volumes in the backup, either for a single backup drive or all backups.
    public class BackupDriveVolumeList : DiskImageObjectBase
    {
        public BackupDrive backupDrive = null;

        public BackupDriveVolumeList(BackupDrive drive)
        {
            diskImageObject = DiskImageEAL.GetBackupDriveVolumeList(drive.diskImageObject);
            backupDrive = drive;
        }

        public BackupDriveVolumeList(BackupInformation info)
        {
            diskImageObject = DiskImageEAL.GetBackupVolumeList(info.backupInformation);
            backupDrive = null;
        }

        public BackupVolume Get(uint index)
        { return new BackupVolume(DiskImageEAL.GetItemFromList(diskImageObject, index)); }

        public uint GetCount()
        { return DiskImageEAL.GetListCount(diskImageObject); }

    }
}
