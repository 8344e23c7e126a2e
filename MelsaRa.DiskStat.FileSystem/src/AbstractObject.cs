/*
 * Base for every node in the browsing tree, holding a name, a parent link and two type tags. Path
 * and classification properties are derived from these. Paths are recomputed on each read by
 * walking up the parents, so changing a Name or Parent changes FullPath for every descendant at
 * once.
 */
using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.DiskStat.FileSystem
{
    public abstract class AbstractObject
    {
        public AbstractObject Parent { get; set; }
        public string ParentPath => Parent?.FullPath;
        /// <summary>
        /// Root and grouping parents add nothing to the path. A parentless volume named "C:\" has
        /// that as its FullPath, and a folder "Docs" under it becomes "C:\Docs" through
        /// Path.Combine.
        /// </summary>
        public string FullPath
        {
            get
            {
                if (Parent != null && !Parent.IsSubRoot && !Parent.IsRoot)
                    return Path.Combine(Parent.FullPath, Name);
                else
                    return Name;
            }
        }
        public string RootPath
        {
            get
            {
                if (FullPath == null)
                    return null;
                else
                    return Path.GetPathRoot(FullPath);
            }
        }
        /// <summary>
        /// Takes the path root and passes it through FileOps.RemoveLastDirectorySeparator;
        /// AbstractDriveInfo hands the result to DriveInfo.
        /// </summary>
        public string LogicalDiskVolume
        {
            get
            {
                if (RootPath == null)
                    return null;
                else
                    return FileOps.RemoveLastDirectorySeparator(RootPath);
            }
        }
        /// <summary>
        /// Climbs parents until it reaches a node tagged Volume. It returns null if no ancestor is
        /// tagged Volume, or if that node is not an AbstractVolume.
        /// </summary>
        public AbstractVolume RootVolume => (this.IsVolume ? this : Parent?.RootVolume) as AbstractVolume;
        public AbstractType AbstractType { get; set; }
        public AbstractObjectType AbstractObjectType { get; set; }
        public bool IsVirtual => AbstractType == AbstractType.Virtual;
        public bool IsImageDriveOrContainer => AbstractType == AbstractType.ImageDrive || AbstractType == AbstractType.ImageContainer;
        public bool IsBackupDriveOrContainer => AbstractType == AbstractType.BackupDrive || AbstractType == AbstractType.BackupContainer;
        public bool IsDiskImageContainer => AbstractType == AbstractType.ImageContainer || AbstractType == AbstractType.BackupContainer;
        public bool IsRoot => AbstractObjectType == AbstractObjectType.Root;
        public bool IsFolder => AbstractObjectType == AbstractObjectType.Folder;
        public bool IsFile => AbstractObjectType == AbstractObjectType.File;
        public bool IsVolume => AbstractObjectType == AbstractObjectType.Volume;
        public bool IsComputer => AbstractObjectType == AbstractObjectType.Computer;
        public bool IsLocalDrives => AbstractObjectType == AbstractObjectType.LocalDrives;
        public bool IsNetworkDrives => AbstractObjectType == AbstractObjectType.NetworkDrives;
        public bool IsCloudRootFolder => AbstractObjectType == AbstractObjectType.CloudRootFolder;
        public bool IsLoadedDrives => AbstractObjectType == AbstractObjectType.LoadedAnalyses;
        public bool IsLoadedImages => AbstractObjectType == AbstractObjectType.LoadedImages;
        /// <summary>
        /// Cloud root and loaded-image nodes are not counted here, so they do appear in their
        /// children's paths.
        /// </summary>
        public bool IsSubRoot => IsComputer || IsLocalDrives || IsNetworkDrives || IsLoadedDrives;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Stays -1 unless an image or backup source overwrites it with its ObjectID.
        /// </summary>
        public long ObjectID { get; set; } = -1;

        public AbstractObject(AbstractObjectType abstractObjectType, AbstractObject parent)
        {
            AbstractObjectType = abstractObjectType;
            Parent = parent;
        }
    }
}
