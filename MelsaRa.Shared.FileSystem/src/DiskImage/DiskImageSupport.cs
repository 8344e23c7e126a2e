/*
 * Classifies an image or backup file by its extension and reports its integrity state.
 * CheckDiskImageIntegrity maps the file to a FileTypeEnum. Only for native images and file backups
 * does it start the disk image engine, load the file's information object and read its encryption
 * type; every other type reaches the final Intact.
 */
using MelsaRa.DiskImage.EAL.Lib;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace MelsaRa.Shared.FileSystem.DiskImage
{
    public class DiskImageSupport
    {
        public enum FileTypeEnum : int
        {
            Unknown,
            Image,
            FileBackup,
            VHD,
            VHDX,
        }

        /// <summary>
        /// Matching is by suffix and ignores case: "Disk.AVHDX" gives VHDX, "data.obk" gives
        /// FileBackup, and a name with no listed extension gives Unknown. Null comes back only for
        /// a null or empty name.
        /// </summary>
        private static FileTypeEnum? CheckFileType(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return null;

            if (filename.EndsWith(@".vhd", StringComparison.InvariantCultureIgnoreCase) ||
                filename.EndsWith(@".avhd", StringComparison.InvariantCultureIgnoreCase))
                return FileTypeEnum.VHD;

            if (filename.EndsWith(@".vhdx", StringComparison.InvariantCultureIgnoreCase) ||
                filename.EndsWith(@".avhdx", StringComparison.InvariantCultureIgnoreCase))
                return FileTypeEnum.VHDX;

            // Native disk image
            if (filename.EndsWith(@".omg", StringComparison.InvariantCultureIgnoreCase))
                return FileTypeEnum.Image;

            if(filename.EndsWith(@".obk", StringComparison.InvariantCultureIgnoreCase))
                return FileTypeEnum.FileBackup;

            return FileTypeEnum.Unknown;
        }

        public enum IntegrityStatusEnum
        {
            Unknown,
            Intact,
            Corrupted,
            Encrypted
        }

        /// <summary>
        /// Evaluates the integrity of the specified disk image or file backup file.
        /// </summary>
        /// <param name="filename">The filename of the disk image or file backup to evaluate</param>
        /// <returns>The integrity status of the disk image/file backup</returns>
        public static IntegrityStatusEnum CheckDiskImageIntegrity(string filename)
        {
            // A null type becomes the enum default, Unknown. Like VHD and VHDX it has no case
            // here, so it reaches the final Intact.
            switch (CheckFileType(filename).GetValueOrDefault())
            {
                case FileTypeEnum.Image:
                    // The engine is started before each Image check; if it cannot start, the file
                    // cannot be judged and Unknown is returned.
                    if (!DiskImageEngine.Start())
                    {
                        // Engine failed to start.
                        return IntegrityStatusEnum.Unknown;
                    }
                    else
                    {
                        // Create the image information
                        ImageInformation imageInformation = ImageInformation.Create(filename);
                        // A null information object is reported as Corrupted. A loaded one counts
                        // as Intact unless its encryption type is something other than None.
                        if (imageInformation != null)
                        {
                            var result = imageInformation.GetEncryptionType();

                            if (result != DiskImageEAL.EncryptionTypes.None)
                            {
                                return IntegrityStatusEnum.Encrypted;
                            }
                        }
                        else
                        {
                            return IntegrityStatusEnum.Corrupted;
                        }
                    }
                    break;
                case FileTypeEnum.FileBackup:
                    if (!DiskImageEngine.Start())
                    {
                        // Engine failed to start.
                        return IntegrityStatusEnum.Unknown;
                    }
                    else
                    {
                        // Create the backup information
                        BackupInformation backupInformation = BackupInformation.Create(filename);
                        // Same rules as the Image case, applied to the backup information object.
                        if (backupInformation != null)
                        {
                            var result = backupInformation.GetEncryptionType();

                            if (result != DiskImageEAL.EncryptionTypes.None)
                            {
                                return IntegrityStatusEnum.Encrypted;
                            }
                        }
                        else
                        {
                            return IntegrityStatusEnum.Corrupted;
                        }
                    }
                    break;
            }

            return IntegrityStatusEnum.Intact;
        }
    }
}
