/*
 * Builds one flat list of the volumes offered for browsing: live drives, image containers each
 * followed by their drives, and backup drives. Image and backup drives draw IDs from a static
 * counter shared by every instance, so IDs keep rising across lists. Native drives and image
 * containers keep ID 0. Extension filters choose which loader each analysis path goes to, and the
 * Has* properties summarise which kinds the list holds.
 */
using MelsaRa.Shared.FileSystem.Security;
using MelsaRa.Shared.Lib.Base.Logging;
using System.Security;

namespace MelsaRa.DiskStat.FileSystem
{
    public class AbstractVolumes : List<AbstractVolume>
    {
        public bool HasLocalDrives => this.Any(p => p.IsFixed || p.IsRemovable);
        public bool HasNetworkDrives => this.Any(p => p.IsNetwork);
        public bool HasLoadedDrives=> this.Any(p => p.IsVirtual);
        public bool HasDiskImageDrives => this.Any(p => p.IsImageDriveOrContainer);
        public bool HasDiskBackupDrives => this.Any(p => p.IsBackupDriveOrContainer);

        /// <summary>
        /// Incremented before use, so the first ID handed out is 1 and MaxID reports the latest
        /// one.
        /// </summary>
        protected static long ID { get; set; }
        public static long MaxID => ID;

        public const string FileExtension_DiskImage = ".omg";
        public const string FileExtension_FileBackup = ".obk";
        public const string FileExtension_VHDImage = ".vhd";
        public const string FileExtension_VHDXImage = ".vhdx";
        public const string FileExtension_AVHDImage = ".avhd";
        public const string FileExtension_AVHDXImage = ".avhdx";

        public AbstractVolumes()
        {
        }

        /// <summary>
        /// Native volumes are added with no parent; NativeDrives.GetAllDrives applies the two
        /// flags.
        /// </summary>
        public void InitNativeDrives(bool allowRemovableDrives, bool hideDrivesNotReady)
        {
            foreach (var drive in NativeDrives.GetAllDrives(allowRemovableDrives, hideDrivesNotReady))
            {
                AbstractVolume v = new AbstractVolume(null, drive);
                Add(v);
            }
        }

        public void InitDiskImageFiles(List<string> analysisFilePaths)
        {
            // Only .omg, .vhd and .vhdx paths go to the image loader, and .obk paths to the backup
            // loader.
            _InitDiskImageFiles(analysisFilePaths, [FileExtension_DiskImage, FileExtension_VHDImage, FileExtension_VHDXImage], [FileExtension_FileBackup]);
        }

        /// <summary>
        /// Paths are lower-cased before matching, so "Disk.OMG" is taken as an image, and a path
        /// matching no listed extension is ignored. Images are loaded before backups, so their
        /// volumes come first. analysisFilePaths must not be null.
        /// </summary>
        private void _InitDiskImageFiles(List<string> analysisFilePaths, List<string> fileExtensionDiskImages, List<string> fileExtensionFileBackups)
        {
            Internals.Log?.Debug("InitDiskImageFiles");
            if (analysisFilePaths.Count > 0)
            {
                List<string> diskImageFilePaths = new List<string>();
                foreach (string fileExtension in fileExtensionDiskImages)
                    diskImageFilePaths.AddRange(analysisFilePaths.Where(p => p.ToLower().EndsWith(fileExtension)).ToList());

                List<string> fileBackupFilePaths = new List<string>();
                foreach (string fileExtension in fileExtensionFileBackups)
                    fileBackupFilePaths.AddRange(analysisFilePaths.Where(p => p.ToLower().EndsWith(fileExtension)).ToList());

                if (diskImageFilePaths?.Count > 0)
                    InitDiskImageDrives(diskImageFilePaths);
                if (fileBackupFilePaths?.Count > 0)
                    InitDiskBackupDrives(fileBackupFilePaths);
            }
        }

        /// <summary>
        /// Unlike InitDiskImageFiles, this extension test is case-sensitive. It returns true only
        /// if loading yields at least one drive. A null or empty list, or any other extension,
        /// gives false. The password is stored first, so the loaders below read with it.
        /// </summary>
        public static bool CheckPasswordValidity(string fullPath, SecureString password)
        {
            if (password != null)
                DiskImagePasswordManager.Instance.StorePassword(fullPath, password);

            if (fullPath.EndsWith(FileExtension_DiskImage))
            {
                // The drives are only counted, so the session they read through is closed at once.
                List<DiskImageDrive> list = DiskImageDrives.LoadOneImage(fullPath, out _, out var imageInformation);
                imageInformation?.Dispose();
                return list != null && list.Count > 0;
            }
            else if (fullPath.EndsWith(FileExtension_FileBackup))
            {
                List<DiskBackupDrive> list = DiskBackupDrives.LoadOneBackup(fullPath, out _, out var backupInformation);
                backupInformation?.Dispose();
                return list != null && list.Count > 0;
            }
            return false;
        }

        /// <summary>
        /// Each image file adds a parentless container volume, then one child volume per drive read
        /// from that file alone. Children therefore directly follow their container. The container
        /// gets no ID; each of its drives takes the next one.
        /// </summary>
        private void InitDiskImageDrives(List<string> analysisFilePaths)
        {
            Internals.Log?.Debug("InitDiskImageDrives");
            if (analysisFilePaths.Count > 0)
            {
                foreach (string filePath in analysisFilePaths)
                {
                    DiskImageContainerFile file = new DiskImageContainerFile
                    {
                        Name = Path.GetFileName(filePath),
                        ImageFilePath = filePath
                    };

                    AbstractVolume volume = new AbstractVolume(null, file);
                    Add(volume);

                    List<string> filePaths = [filePath];
                    foreach (var drive in DiskImageDrives.GetAllDrives(filePaths))
                    {
                        AbstractVolume v = new AbstractVolume(volume, drive)
                        {
                            ID = ++ID,
                        };
                        Add(v);
                    }
                }
            }
        }

        /// <summary>
        /// All backup paths are loaded in one call, and each drive is added without a container
        /// parent, taking the next ID.
        /// </summary>
        private void InitDiskBackupDrives(List<string> analysisFilePaths)
        {
            Internals.Log?.Debug("InitDiskBackupDrives");
            if (analysisFilePaths.Count > 0)
            {
                foreach (var drive in DiskBackupDrives.GetAllDrives(analysisFilePaths))
                {
                    AbstractVolume volume = new AbstractVolume(null, drive)
                    {
                        ID = ++ID,
                    };
                    Add(volume);
                }
            }
        }
    }
}
