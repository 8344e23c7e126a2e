using MelsaRa.DiskImage.EAL.Lib;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.FileSystem.DiskImage
{
    internal class DiskImageProcessing
    {
        // Entries dropped for every volume (NTFS metadata files). Volume-specific exclusions sit on top,
        // scoped to the volume's drive letter.
        private static readonly ImageExclusionRules BaseExclusionRules = new([
            @"\$Extend\",
            @"\$MFT",
            @"\$LogFile",
            @"\$Volume",
            @"\$AttrDef",
            @"\$BadClus",
            @"\$Secure",
            @"\$UpCase",
            @"\$Bitmap",
            @"\$Boot",
            @"\$MFTMirr"
        ]);

        private ImageExclusionRules ExclusionRules { get; }
        private string? VolumeRootPath { get; }

        private MelsaRa.DiskImage.EAL.Lib.DiskImageFileSystem? VolumeFilesystem { get; set; } = null;

        public DiskImageProcessing(MelsaRa.DiskImage.EAL.Lib.DiskImageFileSystem volumeFileSystem, List<string> exclusionList, string? volumeRootPath = null)
        {
            this.VolumeFilesystem = volumeFileSystem;
            VolumeRootPath = volumeRootPath;
            // A null filesystem or no drive letter gives '\0', which means drive-lettered
            // exclusion entries are not filtered by volume.
            ExclusionRules = new ImageExclusionRules(exclusionList, volumeFileSystem?.driveLetter ?? '\0');
        }

        /// <summary>
        /// Reads the Folder using OB API
        /// </summary>
        /// <param name="parentObjectID">The Parent ObjectID to be enumerated</param>
        /// <param name="path">The Full Path of the Parent being enumerated</param>
        /// <returns>Stack of DiskImageFile objects matching .NET FileSystemInfo structure</returns>
        public Stack<DiskImageFile> ReadFolder(long parentObjectID, string path)
        {
            var diskImageFiles = new Stack<DiskImageFile>();

            if (VolumeFilesystem == null) return diskImageFiles;

            // VHD volume - enumerate the parsed-file tree directly (no OB engine involvement).
            if (VolumeFilesystem is VhdImageFileSystem vhdFileSystem)
            {
                // VHD volumes are read from the managed parse tree, so this path is taken before
                // the native handle check, which would otherwise return empty.
                ReadVhdFolder(vhdFileSystem, parentObjectID, diskImageFiles, path);
                return diskImageFiles;
            }

            if (VolumeFilesystem.fileSystem == IntPtr.Zero) return diskImageFiles;

            if (parentObjectID == -1)
            {
                // Get root entry using OB API with memory management
                IntPtr rootEntryPtr = DiskImageEAL.GetFileSystemRootEntry(VolumeFilesystem.fileSystem);
                var rootEntry = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(rootEntryPtr);

                // Get filename
                var nameOffset = new IntPtr(rootEntryPtr.ToInt64() + rootEntry.ulNameOffset);
                // usNameLength counts bytes, so halving it gives UTF-16 characters.
                string name = Marshal.PtrToStringUni(nameOffset, rootEntry.usNameLength / 2);

                if (!DiskImageEAL.FreeEntry(rootEntryPtr))
                {
                    // If FreeEntry fails, the entry goes to the engine's own free routine, as in
                    // the backup reader.
                    DiskImageEAL.FreeEalPointer(rootEntryPtr);
                }

                // Create disk image file from root entry
                var diskImageFile = new DiskImageFile
                {
                    Name = name,
                    ObjectID = rootEntry.llObjectID,
                    CreationTime = EngineFileTime.ToLocalTime(rootEntry.llCreationTime),
                    LastWriteTime = EngineFileTime.ToLocalTime(rootEntry.llWriteTime),
                    Size = (long)rootEntry.ullFileSize,
                    SizeOnDisk = (long)rootEntry.ullFileSize,
                    FileAttributes = Map(rootEntry.uiFileType),
                    ParentFolderFullname = path
                };

                // Skip entries that fall under the exclusion rules
                if (!IsIgnored(diskImageFile))
                {
                    diskImageFiles.Push(diskImageFile);
                }

                // Use root's objectID for sibling processing
                parentObjectID = rootEntry.llObjectID;
                ProcessSiblings(VolumeFilesystem.fileSystem, parentObjectID, ref diskImageFiles, path);
            }
            else
            {
                ProcessChildren(VolumeFilesystem.fileSystem, parentObjectID, ref diskImageFiles, path);
            }

            return diskImageFiles;
        }

        /// <summary>
        /// Enumerates a VHD volume's parsed file tree without the OB engine. The path is passed straight
        /// through as ParentFolderFullname.
        /// </summary>
        private void ReadVhdFolder(MelsaRa.DiskImage.EAL.Lib.VhdImageFileSystem vhdFileSystem, long parentObjectID, Stack<DiskImageFile> diskImageFiles, string path)
        {
            IReadOnlyList<(long objectID, VirtualDiskFileEntry entry)> children;
            try
            {
                // Any failure while reading the VHD directory yields an empty listing instead of
                // an exception.
                children = vhdFileSystem.GetDirectoryEntries(parentObjectID);
            }
            catch (Exception)
            {
                return;
            }

            foreach (var (childObjectID, entry) in children)
            {
                var attributes = entry.Attributes;
                if (entry.IsDirectory)
                {
                    // The directory flag is added explicitly, because entry.Attributes alone may
                    // not carry it for directories.
                    attributes |= FileAttributes.Directory;
                }

                var diskImageFile = new DiskImageFile
                {
                    Name = entry.Name,
                    ObjectID = childObjectID,
                    CreationTime = entry.CreationTimeUtc.ToLocalTime(),
                    LastWriteTime = entry.LastWriteTimeUtc.ToLocalTime(),
                    Size = entry.Length,
                    SizeOnDisk = entry.Length,
                    FileAttributes = attributes,
                    ParentFolderFullname = path
                };

                if (!IsIgnored(diskImageFile))
                {
                    diskImageFiles.Push(diskImageFile);
                }
            }
        }

        /// <summary>
        /// Whether an enumerated image entry falls under the volume's exclusion set, i.e. whether its whole
        /// subtree must be skipped so it never enters the model's file tree. Entries without a resolvable
        /// volume path are skipped as well.
        /// </summary>
        private bool IsIgnored(DiskImageFile diskImageFile)
        {
            var volumePath = ToVolumePath(diskImageFile.FullPath);
            if (string.IsNullOrEmpty(volumePath))
            {
                // An entry whose volume path cannot be resolved is dropped along with its subtree.
                return true;
            }

            // Base rules (NTFS metadata) first, then volume rules.
            return BaseExclusionRules.IsExcluded(volumePath, diskImageFile.IsDirectory)
                || ExclusionRules.IsExcluded(volumePath, diskImageFile.IsDirectory, diskImageFile.FileAttributes.HasFlag(FileAttributes.ReparsePoint));
        }

        /// <summary>
        /// Converts a FullPath to a volume-relative backslash path with a single leading separator.
        /// Where the full path starts with the volume root it is stripped; otherwise the first two
        /// segments are dropped, leaving the volume-relative residue: @"\Windows\System32\drivers".
        /// </summary>
        private string? ToVolumePath(string? fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return null;
            }

            if (!string.IsNullOrEmpty(VolumeRootPath) &&
                fullPath.StartsWith(VolumeRootPath, StringComparison.OrdinalIgnoreCase))
            {
                // For example, root "C:\Mount" and "C:\Mount\Windows" give "\Windows"; with no
                // separator left, the root itself gives "\".
                return "\\" + fullPath[VolumeRootPath.Length..].TrimStart('\\');
            }

            // Otherwise the first two segments are dropped, so "X:\Vol\Windows\System32" gives
            // "\Windows\System32".
            return "\\" + string.Join("\\", fullPath.Split('\\').Skip(2));
        }

        /// <summary>
        /// Processes the folder's children
        /// </summary>
        private void ProcessChildren(IntPtr volumeFilesystem, long objectID, ref Stack<DiskImageFile> fileTree, string path)
        {
            if (volumeFilesystem == IntPtr.Zero || !DiskImageEAL.HasChildren(volumeFilesystem, objectID))
                return;

            IntPtr firstChildPtr = DiskImageEAL.GetFirstChild(volumeFilesystem, objectID);
            var entry = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(firstChildPtr);
            
            var nameOffset = new IntPtr(firstChildPtr.ToInt64() + entry.ulNameOffset);
            string filename = Marshal.PtrToStringUni(nameOffset, entry.usNameLength / 2);
            
            // This free happens only after the name and struct have been copied out of the buffer.
            DiskImageEAL.FreeEntry(firstChildPtr);

            // Create disk image file from entry
            var diskImageFile = new DiskImageFile
            {
                Name = filename,
                ObjectID = entry.llObjectID,
                CreationTime = EngineFileTime.ToLocalTime(entry.llCreationTime),
                LastWriteTime = EngineFileTime.ToLocalTime(entry.llWriteTime),
                Size = (long)entry.ullFileSize,
                SizeOnDisk = (long)entry.ullFileSize,
                FileAttributes = Map(entry.uiFileType),
                ParentFolderFullname = path
            };

            if (!IsIgnored(diskImageFile))
            {
                fileTree.Push(diskImageFile);
            }

            // Continue with the siblings
            ProcessSiblings(volumeFilesystem, entry.llObjectID, ref fileTree, path);
        }

        /// <summary>
        /// Processes the folder's siblings
        /// </summary>
        private void ProcessSiblings(IntPtr volumeFilesystem, long objectID, ref Stack<DiskImageFile> fileTree, string path)
        {
            long lastID = objectID;

            // Loop while FileSysBlock passed to GetSibling is not null
            while (true)
            {
                // lastID moves forward to each sibling's ID, and a zero pointer ends the walk.
                IntPtr siblingPtr = DiskImageEAL.GetSibling(volumeFilesystem, lastID);
                if (siblingPtr == IntPtr.Zero)
                    break;

                DiskImageEAL.FileSystemEntryType fileType;
                var entry = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(siblingPtr);

                var nameOffset = new IntPtr(siblingPtr.ToInt64() + entry.ulNameOffset);
                string filename = Marshal.PtrToStringUni(nameOffset, entry.usNameLength / 2);
                
                DiskImageEAL.FreeEntry(siblingPtr);
                
                fileType = entry.uiFileType;

                // Create disk image file from entry
                var diskImageFile = new DiskImageFile
                {
                    Name = filename,
                    ObjectID = entry.llObjectID,
                    CreationTime = EngineFileTime.ToLocalTime(entry.llCreationTime),
                    LastWriteTime = EngineFileTime.ToLocalTime(entry.llWriteTime),
                    Size = (long)entry.ullFileSize,
                    SizeOnDisk = (long)entry.ullFileSize,
                    FileAttributes = Map(entry.uiFileType),
                    ParentFolderFullname = path
                };

                if (!IsIgnored(diskImageFile))
                {
                    fileTree.Push(diskImageFile);
                }

                // This advance also runs for excluded entries; skipping it would loop on the same
                // sibling.
                lastID = entry.llObjectID;
            }
        }

        /// <summary>
        /// Maps file system entry type to .NET FileAttributes
        /// </summary>
        private static FileAttributes Map(MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemEntryType fileType)
        {
            FileAttributes fileAttributes = FileAttributes.None;

            if ((fileType & MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemEntryType.Directory) != 0)
            {
                fileAttributes |= FileAttributes.Directory;
            }

            if ((fileType & MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemEntryType.System) != 0)
            {
                fileAttributes |= FileAttributes.System;
            }

            if ((fileType & MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemEntryType.Readonly) != 0)
            {
                fileAttributes |= FileAttributes.ReadOnly;
            }

            if ((fileType & MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemEntryType.Hidden) != 0)
            {
                fileAttributes |= FileAttributes.Hidden;
            }

            if ((fileType & MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemEntryType.Archive) != 0)
            {
                fileAttributes |= FileAttributes.Archive;
            }

            if ((fileType & MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemEntryType.Sparse) != 0)
            {
                fileAttributes |= FileAttributes.SparseFile;
            }

            if ((fileType & MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemEntryType.Temporary) != 0)
            {
                fileAttributes |= FileAttributes.Temporary;
            }

            if ((fileType & MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemEntryType.OfflineReparse) != 0)
            {
                fileAttributes |= FileAttributes.ReparsePoint;
            }

            if ((fileType & MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemEntryType.Compressed) != 0)
            {
                fileAttributes |= FileAttributes.Compressed;
            }

            if ((fileType & MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemEntryType.Encrypted) != 0)
            {
                fileAttributes |= FileAttributes.Encrypted;
            }

            return fileAttributes;
        }
    }
}
