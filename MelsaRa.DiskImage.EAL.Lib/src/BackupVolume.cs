namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief This class contains one volume in the image
    public class BackupVolume : Volume
    {
        internal BackupVolume(IntPtr backupVolume)
            :base(backupVolume)
        { }
    }
}
