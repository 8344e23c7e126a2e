/*
 * Lists one folder level of a backup file tree held by the native disk image library and turns
 * each native FILESYSTEM_ENTRY into a DiskBackupFile. ReadFolder checks the wrapped volume handle.
 * For ID -1 it reads the tree's root entry and walks the entries after it. For any other ID it
 * fetches that object's first child and walks the child's siblings. Every path copies the native
 * struct, reads its name, frees the native entry, builds the managed object and pushes it onto one
 * shared stack.
 */
using MelsaRa.DiskImage.EAL.Lib;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.FileSystem.DiskImage
{
    internal class DiskBackupProcessing
    {
        /// <summary>
        /// Only its fileSystem handle is used, and it is passed to every native call; a null
        /// wrapper or a zero handle gives an empty stack.
        /// </summary>
        private MelsaRa.DiskImage.EAL.Lib.DiskImageFileSystem? VolumeFilesystem { get; set; } = null;

        public DiskBackupProcessing(MelsaRa.DiskImage.EAL.Lib.DiskImageFileSystem volumeFileSystem)
        {
            this.VolumeFilesystem = volumeFileSystem;
        }

        /// <summary>
        /// Reads the Folder using OB API
        /// </summary>
        /// <param name="parentObjectID">The Parent ObjectID to be enumerated</param>
        /// <returns>Stack of DiskBackupFile objects matching .NET FileSystemInfo structure</returns>
        public Stack<DiskBackupFile> ReadFolder(long parentObjectID)
        {
            // Items are pushed in native enumeration order, so popping returns them reversed: with
            // siblings A, B, C the first Pop yields C.
            var diskBackupFiles = new Stack<DiskBackupFile>();

            if (VolumeFilesystem == null) return diskBackupFiles;

            if (VolumeFilesystem.fileSystem == IntPtr.Zero) return diskBackupFiles;

            // -1 asks for the top level, meaning the root entry itself plus the entries chained
            // after it as siblings, not the root's children.
            if (parentObjectID == -1)
            {
                // Get root entry using OB API with memory management
                IntPtr rootEntryPtr = DiskImageEAL.GetBackupFileTreeRootEntry(VolumeFilesystem.fileSystem);
                // PtrToStructure copies the native struct into a managed value, so its fields stay
                // readable after the native entry is freed below.
                var rootEntry = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(rootEntryPtr);

                // Get filename
                var nameOffset = new IntPtr(rootEntryPtr.ToInt64() + rootEntry.ulNameOffset);
                // The name sits ulNameOffset bytes past the start of the entry, and usNameLength
                // is halved to get UTF-16 characters: a length of 16 reads 8 characters. It must
                // be read before the entry is freed.
                string name = Marshal.PtrToStringUni(nameOffset, rootEntry.usNameLength / 2);

                // If FreeEntry reports failure, the pointer is released through FreeEalPointer
                // instead.
                if (!DiskImageEAL.FreeEntry(rootEntryPtr))
                {
                    DiskImageEAL.FreeEalPointer(rootEntryPtr);
                }

                // Create backup file from root entry
                try
                {
                    // DateTime.FromFileTime throws for filetimes it cannot represent, and the
                    // catch drops only that entry instead of ending the listing. Size and
                    // SizeOnDisk both take the unsigned native size cast to long.
                    var diskBackupFile = new DiskBackupFile
                    {
                        Name = name,
                        ObjectID = rootEntry.llObjectID,
                        CreationTime = DateTime.FromFileTime(rootEntry.llCreationTime),
                        LastWriteTime = DateTime.FromFileTime(rootEntry.llWriteTime),
                        Size = (long)rootEntry.ullFileSize,
                        SizeOnDisk = (long)rootEntry.ullFileSize,
                        FileAttributes = Map(rootEntry.uiFileType)
                    };

                    // Only add to stack if it has valid dates
                    if (diskBackupFile.HasValidDates)
                    {
                        diskBackupFiles.Push(diskBackupFile);
                    }
                }
                catch
                {
                    // Skip invalid root entries
                }

                // Use root's objectID for sibling processing
                parentObjectID = rootEntry.llObjectID;
                // The walk starts from the root's ID, so it yields the entries after the root. ref
                // lets each step push onto the same stack.
                ProcessSiblings(VolumeFilesystem.fileSystem, parentObjectID, ref diskBackupFiles);
            }
            else
            {
                ProcessChildren(VolumeFilesystem.fileSystem, parentObjectID, ref diskBackupFiles);
            }

            return diskBackupFiles;
        }

        /// <summary>
        /// Processes the folder's children
        /// </summary>
        private static void ProcessChildren(IntPtr volumeFilesystem, long objectID, ref Stack<DiskBackupFile> fileTree)
        {
            // A zero handle or an object without children leaves the stack unchanged.
            if (volumeFilesystem == IntPtr.Zero || !DiskImageEAL.HasChildren(volumeFilesystem, objectID))
                return;

            // Only the first child is fetched here; the rest of the level is reached through
            // ProcessSiblings, starting from this child's ID.
            IntPtr firstChildPtr = DiskImageEAL.GetFirstChild(volumeFilesystem, objectID);
            var entry = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(firstChildPtr);

            var nameOffset = new IntPtr(firstChildPtr.ToInt64() + entry.ulNameOffset);
            string filename = Marshal.PtrToStringUni(nameOffset, entry.usNameLength / 2);

            DiskImageEAL.FreeEntry(firstChildPtr);

            // Create backup file from entry
            try
            {
                var diskBackupFile = new DiskBackupFile
                {
                    Name = filename,
                    ObjectID = entry.llObjectID,
                    CreationTime = DateTime.FromFileTime(entry.llCreationTime),
                    LastWriteTime = DateTime.FromFileTime(entry.llWriteTime),
                    Size = (long)entry.ullFileSize,
                    SizeOnDisk = (long)entry.ullFileSize,
                    FileAttributes = Map(entry.uiFileType)
                };

                // Only add to stack if it has valid dates
                if (diskBackupFile.HasValidDates)
                {
                    fileTree.Push(diskBackupFile);
                }
            }
            catch
            {
                // Skip invalid backup files
            }

            // Continue with the siblings
            ProcessSiblings(volumeFilesystem, entry.llObjectID, ref fileTree);
        }

        /// <summary>
        /// Processes the folder's siblings
        /// </summary>
        private static void ProcessSiblings(IntPtr volumeFilesystem, long objectID, ref Stack<DiskBackupFile> fileTree)
        {
            // lastID is the walk's cursor: each pass asks for the sibling after it and then moves
            // it to the entry just read, until GetSibling returns a zero pointer.
            long lastID = objectID;

            // Loop while FileSysBlock passed to GetSibling is not null
            while (true)
            {
                IntPtr siblingPtr = DiskImageEAL.GetSibling(volumeFilesystem, lastID);
                if (siblingPtr == IntPtr.Zero)
                    break;
                DiskImageEAL.FileSystemEntryType fileType;
                var entry = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(siblingPtr);

                var nameOffset = new IntPtr(siblingPtr.ToInt64() + entry.ulNameOffset);
                string filename = Marshal.PtrToStringUni(nameOffset, entry.usNameLength / 2);

                DiskImageEAL.FreeEntry(siblingPtr);

                fileType = entry.uiFileType;

                // Create backup file from entry
                try
                {
                    var diskBackupFile = new DiskBackupFile
                    {
                        Name = filename,
                        ObjectID = entry.llObjectID,
                        CreationTime = DateTime.FromFileTime(entry.llCreationTime),
                        LastWriteTime = DateTime.FromFileTime(entry.llWriteTime),
                        Size = (long)entry.ullFileSize,
                        SizeOnDisk = (long)entry.ullFileSize,
                        FileAttributes = Map(entry.uiFileType)
                    };

                    // Only add to stack if it has valid dates
                    if (diskBackupFile.HasValidDates)
                    {
                        fileTree.Push(diskBackupFile);
                    }
                }
                catch
                {
                    // Skip invalid sibling entries
                }

                // This runs after the try/catch, so an entry that failed conversion or date checks
                // still advances the walk.
                lastID = entry.llObjectID;
            }
        }

        /// <summary>
        /// Safely converts file time, returning DateTime.MinValue for invalid times
        /// </summary>
        private static DateTime SafeFileTimeToDateTime(long fileTime)
        {
            try
            {
                return DateTime.FromFileTime(fileTime);
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Maps file system entry type to .NET FileAttributes
        /// </summary>
        private static FileAttributes Map(MelsaRa.DiskImage.EAL.Lib.DiskImageEAL.FileSystemEntryType fileType)
        {
            // Each native flag is tested on its own and OR-ed in, so combinations carry over:
            // Directory plus Hidden gives Directory | Hidden. An entry with none of the tested
            // bits maps to None.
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
                // The native OfflineReparse flag is reported as FileAttributes.ReparsePoint.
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
