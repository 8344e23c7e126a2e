namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief This class contains all volumes that are imaged on the specified drive object..
    public class BackupDrive : Drive 
    {
        internal BackupDrive(IntPtr backupDrive) : base(backupDrive)
        { }

        public bool CompareWithDrive( Drive drive )
        { return DiskImageEAL.CompareBackupDriveWithDrive(diskImageObject, drive.diskImageObject); }

        public BackupDriveVolumeList GetVolumeList()
        { return new BackupDriveVolumeList(this); }
    }
}
