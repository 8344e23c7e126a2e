using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EAL.Lib.Support;
using MelsaRa.Shared.FileSystem.Security;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System.Security;

namespace MelsaRa.Shared.FileSystem
{

    /// <summary>
    /// Collection of every volume in the catalogue, including image and backup containers, and
    /// owner of the files opened while loading them; Dispose and Reset close those files.
    /// </summary>
    public class AbstractVolumes : List<AbstractVolume>, IDisposable
    {

        #region Constructors and destructors

        public AbstractVolumes() { }

        #endregion


        #region Public static members

        /// <summary>
        /// Database file name extension of Disk Images.
        /// </summary>
        /// <remarks>
        /// .omg = Open Media Grabber
        /// </remarks>
        public const string FileExtension_DiskImage = ".omg";

        /// <summary>
        /// Database file name extension of Backup Files.
        /// </summary>
        /// <remarks>
        /// .obk = Open Backup
        /// </remarks>
        public const string FileExtension_FileBackup = ".obk";

        /// <summary>
        /// Database file name extension of .vhd Files.
        /// </summary>
        public const string FileExtension_VHDImage = ".vhd";

        /// <summary>
        /// Database file name extension of .vhdx Files.
        /// </summary>
        public const string FileExtension_VHDXImage = ".vhdx";

        /// <summary>
        /// Database file name extension of .avhd Files.
        /// </summary>
        public const string FileExtension_AVHDImage = ".avhd";

        /// <summary>
        /// Database file name extension of .avhdx Files.
        /// </summary>
        public const string FileExtension_AVHDXImage = ".avhdx";

        #endregion


        #region Public properties

        public bool HasLocalDrives
        {
            get
            {
                return this.Any(p => p.IsFixed || p.IsRemovable);
            }
        }

        public bool HasNetworkDrives
        {
            get
            {
                return this.Any(p => p.IsNetwork);
            }
        }

        public bool HasLoadedDrives
        {
            get
            {
                return this.Any(p => p.IsVirtual);
            }
        }

        public bool HasDiskImageDrives
        {
            get
            {
                return this.Any(p => p.IsImageDriveOrContainer);
            }
        }

        public bool HasDiskBackupDrives
        {
            get
            {
                return this.Any(p => p.IsBackupDriveOrContainer);
            }
        }

        #endregion


        #region Properties that are used communally by all drive instances

        /// <summary>
        /// Shared counter across all instances; image and backup child volumes take IDs by
        /// pre-increment, so the first one gets 1 and MaxID is the last ID handed out.
        /// </summary>
        static protected long ID { get; set; }


        public static long MaxID
        {
            get { return ID; }
        }

        #endregion



        #region Public members

        /// <summary>
        /// Resets database and aggregated data
        /// </summary>
        public void Reset()
        {
            // The volume list is cleared before the open files are closed, so no volume is left
            // pointing at a disposed file.
            this.Clear();

            // close all open files

            foreach (var p in _openFiles)
            {
                // One failing Dispose is logged and skipped so the remaining files still get
                // closed.
                try
                {
                    p.Dispose();
                }
                catch (Exception e)
                {
                    Logging.Internals.Log?.Error("AbstractVolumes.Reset", e);
                }
            }

            // Cleared after the loop so a second Reset or Dispose does not dispose the same files
            // again.
            _openFiles.Clear();
        }

        public void Dispose()
        {
            Reset();
        }


        /// <summary>
        /// Adds a collection of Native Drives (e.g. CD/DVD, Removable, Fixed, Network, RAM, ...)
        /// </summary>
        /// <remarks>
        /// hideDrivesNotReady = use this method to allow users abort checks of drives which are not ready.
        /// </remarks>
        public void InitNativeDrives(bool allowRemovableDrives, bool hideDrivesNotReady)
        {
            var aNativeDrives = FileSystem.NativeDrives.GetAllDrives(allowRemovableDrives, hideDrivesNotReady);

            foreach (NativeDrive aNativeDrive in aNativeDrives)
            {
                // Native drives have no parent volume and keep their default ID.
                AbstractVolume aClonedDrive = new(null, aNativeDrive);

                this.Add(aClonedDrive);
            }
        }


        /// <summary>
        /// The first volume whose name is the drive root of path, found without asking the drive
        /// whether it is ready or connected; null when none matches.
        /// </summary>
        public AbstractVolume GetVolumeSkipConnectionCheck(string path)
        {
            string root = string.IsNullOrEmpty(path) ? null : Lib.Base.FileEx.FileOps.RemoveLastDirectorySeparator(System.IO.Path.GetPathRoot(path));

            return string.IsNullOrEmpty(root) ? null
                : this.FirstOrDefault(p => string.Equals(Lib.Base.FileEx.FileOps.RemoveLastDirectorySeparator(p.Name), root, StringComparison.OrdinalIgnoreCase));
        }


        public void InitDiskImageFiles(List<string> analysisFilePaths)
        {
            _InitDiskImageFiles(analysisFilePaths, new List<string> { FileExtension_DiskImage
                                                                    , FileExtension_VHDImage
                                                                    , FileExtension_VHDXImage
                                                                    , FileExtension_AVHDImage
                                                                    , FileExtension_AVHDXImage}, new List<string> { FileExtension_FileBackup });
        }

        /// <summary>
        /// A path can land in both lists only if it matches an extension from each; matching is on
        /// the lower-cased path, so ".OMG" counts as ".omg".
        /// </summary>
        private void _InitDiskImageFiles(List<string> analysisFilePaths, List<string> fileExtensionDiskImages, List<string> fileExtensionFileBackups)
        {
            Logging.Internals.Log?.Debug($"{nameof(InitDiskImageFiles)}");

            // An empty path list loads nothing and does not touch the list.
            if (analysisFilePaths.Count > 0)
            {
                // collect all file candidates

                var imageFilePaths = new List<string>();

                foreach (var fileExtension in fileExtensionDiskImages)
                {
                    imageFilePaths.AddRange(analysisFilePaths.Where(p => p.ToLower().EndsWith(fileExtension)).ToList());
                }

                var backupFilePaths = new List<string>();

                foreach (var fileExtension in fileExtensionFileBackups)
                {
                    backupFilePaths.AddRange(analysisFilePaths.Where(p => p.ToLower().EndsWith(fileExtension)).ToList());
                }


                if (imageFilePaths?.Count > 0)
                {
                    this.InitDiskImageDrives(imageFilePaths);
                }

                if (backupFilePaths?.Count > 0)
                {
                    this.InitDiskBackupDrives(backupFilePaths);
                }
            }
        }
        
        /// <summary>
        /// Checks if supplied .omg file has expected password
        /// </summary>
        /// <remarks>
        /// Will return true if the .omg file if password is correct
        /// </remarks>
        public static bool CheckPasswordValidity(string filename, SecureString password) => CheckPassword(filename, password) == PasswordCheckResult.Valid;

        public enum PasswordCheckResult
        {
            Valid = 0,
            WrongPassword = 1,
            ValidButUnreadable = 2,
            CannotOpen = 3,
        }

        /// <summary>
        /// Order matters: the password is stored before any load so the loaders below can use it. A
        /// null password stores nothing, and any previously stored one stays in effect.
        /// </summary>
        public static PasswordCheckResult CheckPassword(string filename, SecureString password)
        {
            if (password != null)
            {
                // Store password
                DiskImagePasswordManager.Instance.StorePassword(filename, password);
            }

            // As on the load path, the extension test ignores case, so "X.OMG" is an image too.
            bool isImage = filename.EndsWith(FileExtension_DiskImage, StringComparison.OrdinalIgnoreCase);
            if (!isImage && !filename.EndsWith(FileExtension_FileBackup, StringComparison.OrdinalIgnoreCase))
            {
                return PasswordCheckResult.CannotOpen;
            }

            // For .omg containers the engine's own check is the authoritative gate. Inconclusive => null.
            bool? engineVerdict = isImage ? CheckImagePasswordWithEngine(filename, password) : null;

            // Only an explicit engine rejection short-circuits; an inconclusive null still falls
            // through to a real load attempt.
            if (engineVerdict == false)
            {
                return PasswordCheckResult.WrongPassword;
            }

            ImageOpenFailure status;
            int localValidImageCount;
            if (isImage)
            {
                // The load only counts readable volumes; any image information it returns is
                // disposed at once, because the result is just a verdict.
                localValidImageCount = DiskImageDrives.LoadOneImage(filename, out status, out var imageInformation)?.Count ?? 0;
                imageInformation?.Dispose();
            }
            else
            {
                localValidImageCount = DiskBackupDrives.LoadOneBackup(filename, out status, out var backupInformation)?.Count ?? 0;
                backupInformation?.Dispose();
            }

            PasswordCheckResult result;
            if (localValidImageCount > 0)
            {
                result = PasswordCheckResult.Valid;
            }
            else if (engineVerdict == true)
            {
                result = PasswordCheckResult.ValidButUnreadable;
            }
            else
            {
                // With no engine verdict, the loader's own failure status decides between a wrong
                // password and an unopenable file.
                result = status == ImageOpenFailure.WrongPassword
                    ? PasswordCheckResult.WrongPassword
                    : PasswordCheckResult.CannotOpen;
            }
            return result;
        }

        /// <summary>
        /// Engine-direct password verdict for a .omg container. True = accepted, false = rejected,
        /// null = the engine could not conclude (no engine, no password in the header, load failure,
        /// unexpected status) -- callers treat null as inconclusive.
        /// </summary>
        private static bool? CheckImagePasswordWithEngine(string filename, SecureString? password)
        {
            try
            {
                DiskImageEngine.Start();
                var eal = DiskImageEngine.DiskImageEAL;
                if (eal == null || !eal.HasImagePassword(filename, DiskImageEAL.DeviceTypes.DiskImageCOFS))
                {
                    return null; // no engine, or no password meta in the header
                }

                // A null password is checked as an empty string, not skipped.
                var result = eal.CheckImagePassword(filename, (password != null ? SecureStringEx.ConvertToString(password) : null) ?? string.Empty,
                                                    DiskImageEAL.DeviceTypes.DiskImageCOFS);

                if (result == 0)
                {
                    return true;                 // SysErrorStatus.STATUS_SUCCESS
                }

                // Only this status counts as a rejection; any other nonzero status is logged and
                // treated as inconclusive.
                if (result == unchecked((int)0xC000006A))
                {
                    return false;                // STATUS_WRONG_PASSWORD
                }

                Logging.Internals.Log?.Debug($"{nameof(CheckImagePasswordWithEngine)}: inconclusive status 0x{result:X8} for {filename}");
                return null;                     // inconclusive
            }
            catch (EntryPointNotFoundException)
            {
                return null; // engine without CheckImagePassword
            }
            catch (Exception e)
            {
                Logging.Internals.Log?.Debug($"{nameof(CheckImagePasswordWithEngine)} failed for {filename}: {e.GetType().Name}: {e.Message}");
                return null;
            }
        }

        #endregion


        /// <summary>
        /// Files opened by the image and backup loaders; they stay open for the life of the list
        /// and are released in Reset.
        /// </summary>
        private readonly List<IDisposable> _openFiles = [];


        // Manages Drive as DiskImage Images
        #region DiskImage Support

        /// <summary>
        /// Makes database drives from captured file path list 'analysisFilePaths' <p/>
        /// </summary>
        private void InitDiskImageDrives(List<string> analysisFilePaths)
        {
            Logging.Internals.Log?.Debug($"{nameof(InitDiskImageDrives)}");

            if (analysisFilePaths.Count > 0)
            {
                foreach (var aPath in analysisFilePaths)
                {
                    // instance .omg drive container

                    DiskImageContainerFile aDiskImageContainerFile = new()
                    {
                        Name = System.IO.Path.GetFileName(aPath),
                        ImageFilePath = aPath
                    };

                    // add drive file virtualization

                    var aDriveClone = new AbstractVolume(null, aDiskImageContainerFile);

                    // The container is added before its child drives, so in the list it always
                    // comes directly before them. It keeps the default ID; only the children get a
                    // new one.
                    this.Add(aDriveClone);

                    // from the .omg file, instance the rest of the drive hierarchy


                    List<string> aAnalysisFilePaths = [];
                    aAnalysisFilePaths.Add(aPath);

                    // Loads one path at a time, so each child is linked to the container created
                    // for that same path.
                    var aDiskImageDrives = DiskImageDrives.GetAllDrives(aAnalysisFilePaths, _openFiles);

                    foreach (var aDiskImageDrive in aDiskImageDrives)
                    {
                        var aAbstractDriveChild = new AbstractVolume(aDriveClone, aDiskImageDrive);

                        aAbstractDriveChild.ID = ++ID;

                        this.Add(aAbstractDriveChild);
                    }
                }
            }
        }
        #endregion




        // Manages Drive as DiskBackup Images
        #region DiskBackup Support

        private void InitDiskBackupDrives(List<string> analysisFilePaths)
        {
            Logging.Internals.Log?.Debug($"{nameof(InitDiskBackupDrives)}");

            if (analysisFilePaths.Count > 0)
            {
                // Backups have no container volume; each drive is added at the top level with a
                // null parent.
                var aDiskBackupDrives = DiskBackupDrives.GetAllDrives(analysisFilePaths, _openFiles);

                foreach (var aDiskBackupDrive in aDiskBackupDrives)
                {
                    var aAbstractDrive = new AbstractVolume(null, aDiskBackupDrive);

                    aAbstractDrive.ID = ++ID;

                    this.Add(aAbstractDrive);
                }
            }
        }

        #endregion



    }
}
