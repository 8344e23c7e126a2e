/*
 * Classifies a file by its extension. For native image and file-backup containers it opens the
 * file through the disk image engine and reports it as intact, encrypted or corrupted. Every other
 * type, including VHD, VHDX and unknown extensions, is reported Intact without being opened.
 */
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskStat.FileSystem.DiskImage;

public class DiskImageSupport
{
    #region EnumLists

    public enum FileTypeEnum
    {
        Unknown,
        Image,
        FileBackup,
        VHD,
        VHDX
    }

    public enum IntegrityStatusEnum
    {
        Unknown,
        Intact,
        Corrupted,
        Encrypted
    }

    #endregion

    #region Methods

    /// <summary>
    /// Compares extensions case-insensitively; a null or empty name gives null, which
    /// CheckDiskImageIntegrity treats as Unknown.
    /// </summary>
    private static FileTypeEnum? CheckFileType(string filename)
    {
        if (string.IsNullOrEmpty(filename))
        {
            return null;
        }
        else if (filename.EndsWith(".vhd", StringComparison.InvariantCultureIgnoreCase))
        {
            return FileTypeEnum.VHD;
        }
        else if (filename.EndsWith(".vhdx", StringComparison.InvariantCultureIgnoreCase))
        {
            return FileTypeEnum.VHDX;
        }
        else if (filename.EndsWith(".omg", StringComparison.InvariantCultureIgnoreCase))
        {
            return FileTypeEnum.Image;
        }
        else if (filename.EndsWith(".obk", StringComparison.InvariantCultureIgnoreCase))
        {
            return FileTypeEnum.FileBackup;
        }

        return FileTypeEnum.Unknown;
    }

    public static IntegrityStatusEnum CheckDiskImageIntegrity(string filename)
    {
        FileTypeEnum fileType = CheckFileType(filename) ?? FileTypeEnum.Unknown;

        // Native Disk Image File
        if (fileType == FileTypeEnum.Image)
        {
            // The engine is started before each Create call. A null result from Create is reported
            // as Corrupted, and a readable container with any encryption type other than None is
            // reported as Encrypted.
            DiskImageEngine.Start();

            ImageInformation? ii = ImageInformation.Create(filename);

            if (ii is not null)
            {
                if (ii.GetEncryptionType() != DiskImageEAL.EncryptionTypes.None)
                {
                    return IntegrityStatusEnum.Encrypted;
                }
            }
            else
            {
                return IntegrityStatusEnum.Corrupted;
            }
            // Native File Backup
        }
        else if (fileType == FileTypeEnum.FileBackup)
        {
            // Mirrors the image branch, using backup information instead of image information.
            DiskImageEngine.Start();

            BackupInformation? bi = BackupInformation.Create(filename);

            if (bi is not null)
            {
                if (bi.GetEncryptionType() != DiskImageEAL.EncryptionTypes.None)
                {
                    return IntegrityStatusEnum.Encrypted;
                }
            }
            else
            {
                return IntegrityStatusEnum.Corrupted;
            }
        }

        // Reached for readable unencrypted containers and for every type that is never opened.
        return IntegrityStatusEnum.Intact;
    }

    #endregion
}
