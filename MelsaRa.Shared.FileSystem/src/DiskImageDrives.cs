/*
 * Converts disk image files into DiskImageDrive entries, one for each volume whose filesystem
 * opens. GetAllDrives isolates each path and collects the drives. LoadOneImage checks the file,
 * starts the engine, opens an ImageInformation and reads the excluded entries. It then walks every
 * disk's volumes, asking for each filesystem with the password registered for the path. A finally
 * block decides ownership: the ImageInformation is returned when at least one drive uses it and is
 * disposed otherwise.
 */
using Microsoft.Win32.SafeHandles;
using MelsaRa.Shared.FileSystem.Security;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

using Image = MelsaRa.DiskImage.EAL.Lib.ImageInformation;

namespace MelsaRa.Shared.FileSystem
{
    using global::MelsaRa.DiskImage.EAL.Lib;
    using global::MelsaRa.Shared.Lib.Base.Logging;

    using System;

    public class DiskImageDrives
    {
        /// <summary>
        /// With this method image files and container files are considered to be equal
        /// Thus a container file is hanlded as an image file wiht all its content
        /// This is the intended behaviour since we want to know that a backup has been deposited within a container file
        /// </summary>
        /// <param name="analysisFilePaths"></param>
        /// <returns></returns>
        public static List<DiskImageDrive> GetAllDrives(List<string> analysisFilePaths)
            => GetAllDrives(analysisFilePaths, null);

        /// <summary>
        /// Because LoadOneImage nulls the information object when it built no drives, openFiles
        /// receives only objects that drives depend on. The caller disposes them when done.
        /// </summary>
        public static List<DiskImageDrive> GetAllDrives(List<string> analysisFilePaths, ICollection<IDisposable>? openFiles)
        {
            List<DiskImageDrive> imageDrives = [];

            try
            {
                Internals.Log?.Debug($"{nameof(GetAllDrives)}");

                foreach (string fullPath in analysisFilePaths)
                {
                    // Isolate each load so one bad image does not abandon every image
                    // queued after it.
                    try
                    {
                        // The failure reason is dropped; only the drives and the open information
                        // object are used.
                        var one = LoadOneImage(fullPath, out _, out var imageInfo);

                        if ((imageInfo != null) && openFiles != null)
                        {
                            openFiles.Add(imageInfo);
                        }

                        if ((one != null) && (one.Count > 0))
                        {
                            foreach (var diskImageDrive in one)
                            {
                                imageDrives.Add(diskImageDrive);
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

            // Never null; if every path fails, the result is an empty list.
            return imageDrives;
        }

        public static List<DiskImageDrive> LoadOneImage(string fullPath)
            => LoadOneImage(fullPath, out _);

        public static List<DiskImageDrive> LoadOneImage(string fullPath, out ImageOpenFailure failure)
            => LoadOneImage(fullPath, out failure, out _);

        /// <summary>
        /// Same load as the plain overload, but also reports why it produced no drives —
        /// a wrong password is worth telling the analyst, a damaged image is not.
        /// </summary>
        public static List<DiskImageDrive> LoadOneImage(string fullPath, out ImageOpenFailure failure, out ImageInformation openImage)
        {
            // Both out values are set first, so the early returns below leave them as None and
            // null.
            failure = ImageOpenFailure.None;
            openImage = null;
            Internals.Log?.Debug("Image file: " + fullPath);

            List<DiskImageDrive> diskImageDriveList = [];
            List<string> exclusions = null;
            ImageInformation imageInformation = null;

            try
            {
                // A missing file is reported as CannotOpen before the engine is touched.
                if (!File.Exists(fullPath))
                {
                    Internals.Log?.Error(nameof(LoadOneImage), new Exception("File not found: " + fullPath));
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

                // Image is the alias for ImageInformation declared above.
                imageInformation = Image.Create(fullPath);
                if (imageInformation == null)
                {
                    Internals.Log?.Error(nameof(LoadOneImage), new Exception("ImageInformation.Create failed: " + fullPath));
                    failure = ImageOpenFailure.CannotOpen;
                    return diskImageDriveList;
                }

                var parentList = imageInformation.GetParentList();
                try
                {
                    // Read once and shared by every drive of this image. If reading throws, the
                    // exclusions become null and the load continues.
                    exclusions = imageInformation.GetExcludedEntries().ToList();
                }
                catch
                {
                    exclusions = null;
                }
                foreach (var parent in parentList)
                {
                }

                ImageDriveList dl = imageInformation.GetDriveList();
                // The loop bound comes from GetDiskCount rather than from the drive list.
                ulong diskCount = imageInformation.GetDiskCount();
                // With zero disks, failure is CannotOpen and the loop below does not run. The list
                // stays empty, so the finally disposes the information object.
                if (diskCount == 0)
                {
                    failure = ImageOpenFailure.CannotOpen;
                    Internals.Log?.Error(
                        $"{nameof(LoadOneImage)}: image reports no disks: {fullPath} " +
                        $"(incremental: {imageInformation.IsIncrementalImage()}, parents: {parentList.Count()})");
                }
                for (uint i = 0; i < diskCount; i++)
                {
                    // Acess disk
                    ImageDrive? imageDrive = dl.Get(i);
                    string model = imageDrive.GetModel();

                    ImageDriveVolumeList volumeList = new ImageDriveVolumeList(imageDrive);
                    uint n = volumeList.GetCount();
                    for (uint k = 0; k < n; k++)
                    {
                        // Acess volume
                        var volume = volumeList.Get(k);
                        int volumeID = volume.GetID();
                        
                        string volumeName = volume.GetName();
                        string volumeLabel = volume.GetLabel();

                        // Looked up again for each volume, always with the same image path.
                        SecureString? imagePassword = DiskImagePasswordManager.Instance.GetPassword(fullPath);

                        var fsType = volume.GetFilesystem();

                        // Each volume gets its own filesystem, selected by volume ID.
                        DiskImageFileSystem fileSystem = imageInformation.GetVolumeFileSystem(volumeID, volume, imagePassword);

                        // A volume whose file system type is not recognised is expected to
                        // fail here and is logged at Debug level; any other failure is an error.
                        if (fileSystem == null)
                        {
                            bool expectedHere = fsType == DiskImageEAL.FileSystemType.UNKNOWN;

                            string why = EngineFailure.Describe(out var openFailure);
                            // WrongPassword stays recorded across later volumes and disks even
                            // when they fail for other reasons.
                            if (failure != ImageOpenFailure.WrongPassword)
                            {
                                failure = openFailure;
                            }

                            string detail =
                                $"{nameof(LoadOneImage)}: no file system for volume {volumeID} ('{volumeName}', {fsType}) in {fullPath} " +
                                $"(password supplied: {imagePassword != null}, " +
                                $"incremental: {imageInformation.IsIncrementalImage()}) — {why}";

                            if (expectedHere)
                            {
                                Internals.Log?.Debug(detail);
                            }
                            else
                            {
                                Internals.Log?.Error(detail);
                            }

                            // A volume without a filesystem adds no drive; the other volumes are
                            // still read.
                            continue;
                        }

                        // Name prefers the volume name. An empty name with label "System" gives
                        // Name "System".
                        DiskImageDrive drive = new DiskImageDrive()
                        {
                            MachineName = imageInformation.GetCreationComputer(),
                            Name = !string.IsNullOrEmpty(volumeName) ? volumeName : volumeLabel,
                            VolumeLabel = volumeLabel,
                            TotalSize = (long)volume.GetSize(),
                            DriveType = DriveType.Fixed,
                            IsReady = true,
                            AvailableFreeSpace = (long)volume.GetFreeSpace(),
                            ImageFilePath = fullPath,
                            VolumeFilesystem = fileSystem,
                            FileSystem = fsType,
                            ExclusionList = exclusions
                        };

                        // Parsed with the current culture for every volume. An unparseable date
                        // leaves DateCreated null.
                        if (DateTime.TryParse(imageInformation.GetCreationDate(), out DateTime dateTime))
                        {
                            drive.DateCreated = dateTime;
                        }
                        diskImageDriveList.Add(drive);
                    }
                }
            }
            catch (Exception ex)
            {
                // Overwrites any WrongPassword recorded earlier. Drives already built are kept,
                // and the finally still hands out their information object.
                failure = ImageOpenFailure.CannotOpen;
                Internals.Log?.Error(nameof(LoadOneImage), ex);
            }
            finally
            {
                // Hand the information object back only when it actually serviced a
                // drive; otherwise it is disposed here.
                if (diskImageDriveList.Count > 0)
                {
                    openImage = imageInformation;
                }
                else if (imageInformation != null)
                {
                    imageInformation.Dispose();
                }
            }

            // Returns the drives built so far, possibly none; callers tell why from failure.
            return diskImageDriveList;
        }
    }
}
