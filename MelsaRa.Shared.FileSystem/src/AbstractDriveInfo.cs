/*
 * Builds read-only snapshots of a drive's size and label and of a file's length. Each value is
 * either copied from what was captured on the volume or file object, or read live through
 * System.IO. Virtual, image and backup volumes, and virtual files, use the captured values. Other
 * drives are queried through DriveInfo for their logical volume, and other files through FileInfo
 * with a long-path prefix.
 */
using MelsaRa.DiskImage.EAL.Lib.Support;
using FileEx = MelsaRa.Shared.Lib.Base.FileEx;
using System;

namespace MelsaRa.Shared.FileSystem
{

    public class AbstractDriveInfo
    {
        public string VolumeLabel { get; } = string.Empty;                // e.g. Windows, TOSHIBA
        public long TotalSize { get; }           // Sum of VolumeUsedSpaceEx + VolumeAvailableFreeSpace
        public long AvailableFreeSpace { get; }


        /// <summary>
        /// Constructor
        /// </summary>
        public AbstractDriveInfo(AbstractVolume volume)
        {
            // A null volume, an empty logical volume or a drive that is not ready leaves both
            // sizes at 0 and the label empty.
            if (volume != null)
            {
                if (volume.IsVirtual ||
                    volume.IsImageDriveOrContainer ||
                    volume.IsBackupDriveOrContainer)
                {
                    // Use captured size information

                    TotalSize = volume.TotalSize;
                    AvailableFreeSpace = volume.AvailableFreeSpace;

                    VolumeLabel = volume.VolumeLabel;
                }
                else
                {
                    // System.IO.Drive Info is requested

                    if (!string.IsNullOrEmpty(volume.LogicalDiskVolume))
                    {
                        var aDriveInfo = new System.IO.DriveInfo(volume.LogicalDiskVolume);

                        // The DriveInfo size and label properties throw on a drive that is not
                        // ready, so they are read only after this check.
                        if (aDriveInfo.IsReady)
                        {
                            TotalSize = aDriveInfo.TotalSize;
                            AvailableFreeSpace = aDriveInfo.AvailableFreeSpace;

                            VolumeLabel = aDriveInfo.VolumeLabel;
                        }
                    }
                }
            }

        }
    }

    public class AbstractFileInfo
    {
        public long Length { get; }     // file size


        /// <summary>
        /// Constructor
        /// </summary>
        public AbstractFileInfo(AbstractFile file)
        {
            // file must not be null, since it is dereferenced here without a check.
            if (!file.IsVirtual)
            {
                try
                {
                    // from System.IO

                    var aFileInfo = new System.IO.FileInfo(FileEx.FileOps.PrependMaxPathPrefix(file.FullPath));

                    this.Length = aFileInfo.Length;
                }
                catch (Exception)
                {
                    // Any failure, such as a missing file or denied access, reports length 0, so a
                    // failed read looks the same as an empty file.
                    this.Length = 0;
                }
            }
            else
            {
                // captured at file information reading

                this.Length = file.Size;
            }
        }
    }
}
