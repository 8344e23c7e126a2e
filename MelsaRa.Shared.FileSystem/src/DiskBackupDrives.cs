/*
 * Turns backup image files into DiskBackupDrive entries, one for each volume whose filesystem the
 * disk image engine can open. GetAllDrives calls LoadOneBackup for each path. LoadOneBackup checks
 * that the file exists, starts the engine, and opens a BackupInformation session. It then sends
 * each drive's volume list, or the backup's own list when the backup reports no drives, through
 * ReadVolumeList. Drives keep references into that session, so its ownership passes to the caller
 * or to the openFiles collection. The reason a load produced nothing is carried in an
 * ImageOpenFailure, and ReadVolumeList keeps WrongPassword once it has been recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;

using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.Shared.FileSystem
{
    using Lib.Base.Logging;
    using MelsaRa.Shared.FileSystem.Security;
    using System.Security;

    public class DiskBackupDrives
    {
        /// <summary>
        /// This method returns a list of backup drives from the files provided
        /// </summary>
        /// <param name="analysisFilePaths"></param>
        /// <returns></returns>
        public static List<DiskBackupDrive> GetAllDrives(List<string> analysisFilePaths)
            => GetAllDrives(analysisFilePaths, null);

        /// <summary>
        /// Sessions that produced drives are added to openFiles when one is given, and the caller
        /// must dispose them once the drives are no longer read. The inner catch swallows per-path
        /// exceptions, so a bad file does not stop the files after it.
        /// </summary>
        public static List<DiskBackupDrive> GetAllDrives(List<string> analysisFilePaths, ICollection<IDisposable>? openFiles)
        {
            List<DiskBackupDrive> drives = [];

            try
            {
                Internals.Log?.Debug($"{nameof(GetAllDrives)}");

                foreach (string fullPath in analysisFilePaths)
                {
                    try
                    {
                        // The failure reason is discarded here; only the drives and the session
                        // are used.
                        var one = LoadOneBackup(fullPath, out _, out var backupInfo);

                        if (one == null || one.Count == 0)
                        {
                            // Nothing usable came out of this file, so the session is closed.
                            backupInfo?.Dispose();
                        }
                        else if (backupInfo != null)
                        {
                            // The drives hold the filesystem by reference, so the session
                            // stays open and is handed to the open-files list.
                            openFiles?.Add(backupInfo);
                        }

                        // Drives are appended in path order, and within a file in volume order.
                        if ((one != null) && (one.Count > 0))
                        {
                            foreach (var diskBackupDrive in one)
                            {
                                drives.Add(diskBackupDrive);
                            }
                        }

                    }
                    catch
                    { }

                }
            }

            catch (Exception ex)
            {
                Internals.Log?.Error(nameof(GetAllDrives), ex);
            }

            // Never null: if no path loads, the result is an empty list.
            return drives;
        }

        public static List<DiskBackupDrive> LoadOneBackup(string fullPath)
            => LoadOneBackup(fullPath, out _);

        public static List<DiskBackupDrive> LoadOneBackup(string fullPath, out ImageOpenFailure failure)
            => LoadOneBackup(fullPath, out failure, out _);

        /// <summary>
        /// Loads a single backup image and reports why it yielded no drives, if it did not.
        ///
        /// The session is handed back through <paramref name="openBackup"/> rather than disposed:
        /// every drive built here keeps a reference to its filesystem.
        /// </summary>
        public static List<DiskBackupDrive> LoadOneBackup(string fullPath, out ImageOpenFailure failure, out BackupInformation? openBackup)
        {
            // Both out values are set first, so every early return below leaves them defined as
            // None and null.
            failure = ImageOpenFailure.None;
            openBackup = null;
            Internals.Log?.Debug("Image file: " + fullPath);

            List<DiskBackupDrive> diskImageDriveList = [];
            BackupInformation? backupInformation = null;

            try
            {
                // A missing file is rejected before the engine is started, giving CannotOpen and
                // an empty list.
                if (!File.Exists(fullPath))
                {
                    Internals.Log?.Error(nameof(LoadOneBackup), new Exception("File not found: " + fullPath));
                    failure = ImageOpenFailure.CannotOpen;
                    return diskImageDriveList;
                }

                // DiskImageEAL is instanced so its TLS work happens on a dedicated thread;
                // without it the engine sits uninitialized and every call into it faults.
                if (!DiskImageEngine.Start())
                {
                    failure = ImageOpenFailure.CannotOpen;
                    return diskImageDriveList;
                }

                // A null session means the image could not be opened; nothing needs disposing in
                // that case.
                backupInformation = BackupInformation.Create(fullPath);
                if (backupInformation == null)
                {
                    Internals.Log?.Error(nameof(LoadOneBackup), new Exception("BackupInformation.Create failed"));
                    failure = ImageOpenFailure.CannotOpen;
                    return diskImageDriveList;
                }

                foreach (var parent in backupInformation.GetBackupParentList())
                {
                }

                BackupDriveList dl = backupInformation.GetBackupDriveList();
                var diskCount = dl.GetDriveCount();
                DateTime? dateCreated = null;
                // TryParse uses the current culture. An unparseable or empty date leaves
                // dateCreated null, and the drives then keep a null DateCreated.
                if (DateTime.TryParse(backupInformation.GetBackupCreationDate(), out DateTime dateTime))
                {
                    dateCreated = dateTime;
                }

                // Password registered for this image, if any.
                SecureString? imagePassword = DiskImagePasswordManager.Instance.GetPassword(fullPath);

                // Two drives with 3 and 1 volumes give two ReadVolumeList calls and at most 4
                // entries. With zero drives, the backup-level volume list is read once instead.
                if (diskCount != 0)
                {
                    for (uint i = 0; i < diskCount; i++)
                    {
                        BackupDrive? backupDrive = dl.Get(i);
                        string model = backupDrive.GetModel();

                        BackupDriveVolumeList volumeList = new BackupDriveVolumeList(backupDrive);
                        ReadVolumeList(diskImageDriveList, volumeList, fullPath, dateCreated, backupInformation, imagePassword, ref failure);
                    }
                }
                else
                {
                    BackupDriveVolumeList volumeList = new BackupDriveVolumeList(backupInformation);
                    ReadVolumeList(diskImageDriveList, volumeList, fullPath, dateCreated, backupInformation, imagePassword, ref failure);
                }

                // The session is handed out even when every volume failed and the list is empty.
                // GetAllDrives disposes it in that case; direct callers of this overload need to
                // do the same.
                openBackup = backupInformation;
            }
            catch (Exception ex)
            {
                // This overwrites any WrongPassword recorded earlier. Drives built before the
                // exception are still returned, together with their session.
                failure = ImageOpenFailure.CannotOpen;
                Internals.Log?.Error(nameof(LoadOneBackup), ex);

                // A session without any drive is closed here; otherwise it stays with the drives.
                if (diskImageDriveList.Count == 0)
                {
                    backupInformation?.Dispose();
                }
                else
                {
                    openBackup = backupInformation;
                }
            }

            return diskImageDriveList;
        }

        /// <summary>
        /// Appends a drive for each volume whose filesystem opens and skips the rest. The
        /// filesystem is requested from the backup session once per volume, with only the password
        /// as argument.
        /// </summary>
        static void ReadVolumeList(List<DiskBackupDrive> diskImageDriveList, BackupDriveVolumeList volumeList, string fullPath
            , DateTime? dateCreated, BackupInformation backupInformation, SecureString? password, ref ImageOpenFailure failure)
        {
            var n = volumeList.GetCount();
            for (uint k = 0; k < n; k++)
            {
                var volume = volumeList.Get(k);
                var label = volume.GetLabel();

                DiskImageFileSystem fileSystem = backupInformation.GetFileSystem(password);
                if (fileSystem == null)
                {
                    // Reads the engine's last error. WrongPassword sticks: if volume 0 fails for a
                    // wrong password and volume 1 for another reason, failure stays WrongPassword.
                    var description = EngineFailure.Describe(out var openFailure);
                    if (failure != ImageOpenFailure.WrongPassword)
                    {
                        failure = openFailure;
                    }

                    Internals.Log?.Error($"{nameof(LoadOneBackup)}: no file system for volume '{label}' " +
                        $"in {fullPath} (password supplied: {password != null}, " +
                        $"incremental: {backupInformation.IsIncrementalBackup()}) — {description}");
                    // A failed volume adds no drive and does not stop the remaining volumes.
                    continue;
                }

                // Name and VolumeLabel both take the volume label. DriveType is Fixed for every
                // backup volume. The engine's sizes are cast to long.
                var drive = new DiskBackupDrive()
                {
                    Name = label,
                    VolumeLabel = label,
                    TotalSize = (long)volume.GetSize(),
                    DriveType = DriveType.Fixed,
                    IsReady = true,
                    AvailableFreeSpace = (long)volume.GetFreeSpace(),
                    ImageFilePath = fullPath,
                    VolumeFilesystem = fileSystem
                };

                if (dateCreated != null)
                {
                    drive.DateCreated = dateCreated;
                }
                diskImageDriveList.Add(drive);
            }
        }
    }
}
