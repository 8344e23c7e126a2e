/*
 * Reports a volume's total size, free space and label. Virtual, image and backup volumes supply
 * these from their own stored values. Any other volume is queried live through System.IO.DriveInfo
 * on its logical disk path.
 */
using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.DiskStat.FileSystem
{
    public class AbstractDriveInfo
    {
        public long TotalSize { get;}
        public long AvailableFreeSpace { get; }
        public string VolumeLabel { get; } = string.Empty;

        public AbstractDriveInfo(AbstractVolume volume)
        {
            if (volume != null)
            {
                if (volume.IsVirtual || volume.IsImageDriveOrContainer || volume.IsBackupDriveOrContainer)
                {
                    TotalSize = volume.TotalSize;
                    AvailableFreeSpace = volume.AvailableFreeSpace;
                    VolumeLabel = volume.VolumeLabel;
                }
                else
                {
                    // If the volume is null, has no logical disk path, or its drive is not ready,
                    // all three keep their defaults: zero sizes and an empty label.
                    if (!string.IsNullOrEmpty(volume.LogicalDiskVolume))
                    {
                        DriveInfo di = new DriveInfo(volume.LogicalDiskVolume);
                        if (di.IsReady)
                        {
                            TotalSize = di.TotalSize;
                            AvailableFreeSpace = di.AvailableFreeSpace;
                            VolumeLabel = di.VolumeLabel;
                        }
                    }
                }
            }
        }
    }
}
