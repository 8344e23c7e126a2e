namespace MelsaRa.DiskStat.FileSystem;

/// <summary>
/// Where an object lives, which decides how its path is resolved.
/// </summary>
public enum AbstractType
{
    /// <summary>
    /// Native file system file or directory
    /// </summary>
    Native,

    /// <summary>
    /// Google Drive / OneDrive
    /// </summary>
    Virtual,

    /// <summary>
    /// Disk Image File
    /// </summary>
    ImageContainer,

    /// <summary>
    /// Mounted Disk Image File, referenced as ObjectID=-1
    /// </summary>
    ImageDrive,

    /// <summary>
    /// Backup Image File
    /// </summary>
    BackupContainer,

    /// <summary>
    /// Mounted Backup file, reference sa ObjectID=-1
    /// </summary>
    BackupDrive,
}
