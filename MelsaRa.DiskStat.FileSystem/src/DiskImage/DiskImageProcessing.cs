/*
 * Lists one folder level of a mounted disk image as DiskImageFile entries by walking the native
 * entry tree. ReadFolder starts from the root entry when parentObjectID is -1, and otherwise from
 * the first child of the given object. It then follows sibling links until the native layer
 * returns a zero pointer. Each native FILESYSTEM_ENTRY is marshalled, its UTF-16 name read from an
 * offset inside the same block, and its type flags mapped to FileAttributes. The entry is pushed
 * onto a stack unless a base or caller exclusion pattern matches, so the last entry read is the
 * first popped.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskStat.FileSystem.DiskImage;
using MelsaRa.Shared.Lib.Base.Support;
using System.Runtime.InteropServices;

namespace MelsaRa.DiskStat.FileSystem.DiskImage;

internal class DiskImageProcessing
{
    #region Properties

    /// <summary>
    /// Supplies the native file-system handle and the drive letter used to expand drive-rooted
    /// exclusions; when null, ReadFolder returns an empty stack.
    /// </summary>
    private DiskImageFileSystem? VolumeFilesystem { get; set; }

    #endregion

    #region ValueLists

    /// <summary>
    /// Caller patterns, checked after the base list; a null list is skipped, so only the base list
    /// then applies.
    /// </summary>
    private List<string> ExclusionList { get; set; }

    #endregion

    #region Fields

    /// <summary>
    /// NTFS metadata names. A pattern with a leading backslash gets a '*' prefix so it can match
    /// under any parent, and "\$Extend\" becomes "*\$Extend\*", which covers that folder and
    /// everything inside it.
    /// </summary>
    private readonly List<string> BaseExclusionList = ["\\$Extend\\", "\\$MFT", "\\$LogFile", "\\$Volume",
                                                       "\\$AttrDef", "\\$BadClus", "\\$Secure", "\\$UpCase",
                                                       "\\$Bitmap", "\\$Boot", "\\$MFTMirr"];

    #endregion

    #region Constructors

    public DiskImageProcessing(DiskImageFileSystem volumeFileSystem, List<string> exclusionList)
    {
        VolumeFilesystem = volumeFileSystem;

        ExclusionList = exclusionList;
    }

    #endregion

    #region Methods

    /// <summary>
    /// path becomes each returned entry's ParentFolderFullname; parentObjectID -1 selects the root
    /// entry as the starting point.
    /// </summary>
    public Stack<DiskImageFile>? ReadFolder(long parentObjectID,
                                            string path)
    {
        Stack<DiskImageFile> stack = new();

        // sanity check
        if (VolumeFilesystem == null)
        {
            return stack;
        }

        // we must always start at the root folder
        if (parentObjectID == -1)
        {
            // The root entry block is read in full, including its name, before it is freed.
            IntPtr ptr = DiskImageEAL.GetFileSystemRootEntry(VolumeFilesystem.fileSystem);
            DiskImageEAL.FILESYSTEM_ENTRY rootEntry = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(ptr);
            //get the folder/file name
            string name = Marshal.PtrToStringUni(ptr + (int)rootEntry.ulNameOffset, rootEntry.usNameLength / 2);
            Marshal.FreeHGlobal(ptr);

            // FromFileTime converts the entry's FILETIME ticks to local DateTime values; both
            // sizes take the single ullFileSize value.
            DiskImageFile file = new DiskImageFile
            {
                Name = name,
                ObjectID = rootEntry.llObjectID,
                CreationTime = DateTime.FromFileTime(rootEntry.llCreationTime),
                LastWriteTime = DateTime.FromFileTime(rootEntry.llWriteTime),
                Size = (long)rootEntry.ullFileSize,
                SizeOnDisk = (long)rootEntry.ullFileSize,
                FileAttributes = Map(rootEntry.uiFileType),
                ParentFolderFullname = path
            };

            // An excluded entry is only left off the stack; the walk still continues past it.
            if (!IsIgnored(file.FullPath, file.IsDirectory))
            {
                stack.Push(file);
            }

            //node is folder then get children
            parentObjectID = rootEntry.llObjectID;

            // When the root is a directory, its name is appended to path to form the parent name
            // for the entries read next.
            string fullPath = file.IsDirectory ? System.IO.Path.Combine(path, file.Name) : path;
            // Continues with the entries linked as siblings after the root entry.
            ProcessSiblings(VolumeFilesystem.fileSystem, parentObjectID, ref stack, fullPath);
        }
        else
        {
            ProcessChildren(VolumeFilesystem.fileSystem, parentObjectID, ref stack, path);
        }

        return stack;
    }

    /// <summary>
    /// Returns true when either the fixed metadata list or the caller list matches, checking the
    /// fixed list first.
    /// </summary>
    private bool IsIgnored(string filename,
                           bool isDirectory)
    {
        // check base exlusions 1st - no reason to files on any drive that are marked as excluded
        if (IsIgnored(filename, isDirectory, BaseExclusionList))
        {
            return true;
        }

        if (IsIgnored(filename, isDirectory, ExclusionList))
        {
            return true;
        }

        return false;
    }

    private bool IsIgnored(string filename,
                           bool isDirectory,
                           List<string> exclusionList)
    {

        // Unnamed entries are treated as ignored, so they never reach the stack.
        if (string.IsNullOrEmpty(filename))
        {
            return true;
        }

        // Drops the first two path segments and re-roots the remainder; "X:\Data\Sub\a.txt" splits
        // into X:, Data, Sub and a.txt, and becomes "\Sub\a.txt".
        filename = "\\" + string.Join("\\", filename.Split('\\')
                                                    .Skip(2));

        if (exclusionList is not null)
        {
            // Directories get a trailing backslash so folder patterns ending in "\*" also match
            // the folder itself: "\$Extend" becomes "\$Extend\".
            if (isDirectory)
            {
                if (!filename.StartsWith(@"\"))
                {
                    filename = @"\" + filename;
                }

                if (!filename.EndsWith(@"\"))
                {
                    filename += @"\";
                }
            }

            foreach (string item in exclusionList)
            {
                string exclusion = item;

                // Leading and trailing backslashes are widened with '*' so a pattern such as
                // "\Temp\" becomes "*\Temp\*" before matching.
                if (exclusion.StartsWith(@"\"))
                {
                    exclusion = "*" + exclusion;
                }

                if (exclusion.EndsWith(@"\"))
                {
                    exclusion += "*";
                }

                // A ':' in the second character marks a drive-rooted pattern such as "D:\Temp\".
                // The candidate then gets the volume's drive letter, so "\Temp\x.log" becomes
                // "E:\Temp\x.log" when driveLetter is 'E'.
                char token = exclusion[1];
                string candidate = filename;

                // ":" signifies root drive, replace with drive letter for correct processing
                if (token.Equals(':') && VolumeFilesystem is not null)
                {
                    token = VolumeFilesystem.driveLetter;

                    candidate = token + ":" + filename;
                }

                if (candidate.IsMatch(exclusion))
                {
                    return true;
                }
            }
        }

        // required to returns something and I don't want to force a return earlier down the chain
        return false;
    }

    /// <summary>
    /// Returns without touching the stack when the handle is zero or the object has no children.
    /// Otherwise it pushes the first child and hands over to ProcessSiblings for the rest.
    /// </summary>
    private void ProcessChildren(nint volumeFilesystem,
                                 long objectID,
                                 ref Stack<DiskImageFile> fileTree,
                                 string path)
    {
        if ((volumeFilesystem == IntPtr.Zero) || !DiskImageEAL.HasChildren(volumeFilesystem, objectID))
        {
            return;
        }

        IntPtr firstChildEntryPtr = DiskImageEAL.GetFirstChild(volumeFilesystem, objectID);
        DiskImageEAL.FILESYSTEM_ENTRY firstChildRootEntry =
            Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(firstChildEntryPtr);
        //get the folder/file name
        string name = Marshal.PtrToStringUni(firstChildEntryPtr + (int)firstChildRootEntry.ulNameOffset,
                                             firstChildRootEntry.usNameLength / 2);

        DiskImageFile file = new DiskImageFile
        {
            Name = name,
            ObjectID = firstChildRootEntry.llObjectID,
            CreationTime = DateTime.FromFileTime(firstChildRootEntry.llCreationTime),
            LastWriteTime = DateTime.FromFileTime(firstChildRootEntry.llWriteTime),
            Size = (long)firstChildRootEntry.ullFileSize,
            SizeOnDisk = (long)firstChildRootEntry.ullFileSize,
            FileAttributes = Map(firstChildRootEntry.uiFileType),
            ParentFolderFullname = path
        };

        if (!IsIgnored(file.FullPath, file.IsDirectory))
        {
            fileTree.Push(file);
        }

        // The parent name passed on for the siblings depends on whether this first child is a
        // directory.
        string fullPath = file.IsDirectory ? System.IO.Path.Combine(path, file.Name) : path;
        ProcessSiblings(volumeFilesystem, firstChildRootEntry.llObjectID, ref fileTree, fullPath);
    }

    /// <summary>
    /// Follows GetSibling from each entry just read, so every sibling after objectID is visited
    /// once, in link order.
    /// </summary>
    private void ProcessSiblings(nint volumeFilesystem,
                                 long objectID,
                                 ref Stack<DiskImageFile> fileTree,
                                 string path)
    {
        long currentObjectID = objectID;

        while (true)
        {
            IntPtr nextChildEntryPtr = DiskImageEAL.GetSibling(volumeFilesystem, currentObjectID);

            // A zero pointer from the native layer ends the sibling chain.
            if (nextChildEntryPtr == IntPtr.Zero)
            {
                break;
            }

            DiskImageEAL.FILESYSTEM_ENTRY childRootEntry =
                Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(nextChildEntryPtr);
            //get the folder/file name
            string name = Marshal.PtrToStringUni(nextChildEntryPtr + (int)childRootEntry.ulNameOffset,
                                                 childRootEntry.usNameLength / 2);

            DiskImageFile file = new DiskImageFile
            {
                Name = name,
                ObjectID = childRootEntry.llObjectID,
                CreationTime = DateTime.FromFileTime(childRootEntry.llCreationTime),
                LastWriteTime = DateTime.FromFileTime(childRootEntry.llWriteTime),
                Size = (long)childRootEntry.ullFileSize,
                SizeOnDisk = (long)childRootEntry.ullFileSize,
                FileAttributes = Map(childRootEntry.uiFileType),
                ParentFolderFullname = path
            };

            if (!IsIgnored(file.FullPath, file.IsDirectory))
            {
                fileTree.Push(file);
            }

            // Advancing to the entry just read is what moves the walk forward; without this step
            // the loop would read the same sibling forever.
            currentObjectID = childRootEntry.llObjectID;
        }
    }

    #endregion

    #region Static Helper Methods

    /// <summary>
    /// Tests each native flag on its own and ORs in the matching attribute. No flags gives None,
    /// and FolderFlag with HiddenFlag gives Directory | Hidden.
    /// </summary>
    private static System.IO.FileAttributes Map(DiskImageEAL.FileSystemEntryType fileType)
    {
        System.IO.FileAttributes fileAttributes = System.IO.FileAttributes.None;

        if ((fileType & DiskImageEAL.FileSystemEntryType.FolderFlag) > 0)
        {
            fileAttributes |= System.IO.FileAttributes.Directory;
        }

        if ((fileType & DiskImageEAL.FileSystemEntryType.SystemFlag) > 0)
        {
            fileAttributes |= System.IO.FileAttributes.System;
        }

        if ((fileType & DiskImageEAL.FileSystemEntryType.ReadonlyFlag) > 0)
        {
            fileAttributes |= System.IO.FileAttributes.ReadOnly;
        }

        if ((fileType & DiskImageEAL.FileSystemEntryType.HiddenFlag) > 0)
        {
            fileAttributes |= System.IO.FileAttributes.Hidden;
        }

        if ((fileType & DiskImageEAL.FileSystemEntryType.ArchiveFlag) > 0)
        {
            fileAttributes |= System.IO.FileAttributes.Archive;
        }

        if ((fileType & DiskImageEAL.FileSystemEntryType.SparseFlag) > 0)
        {
            fileAttributes |= System.IO.FileAttributes.SparseFile;
        }

        if ((fileType & DiskImageEAL.FileSystemEntryType.TemporaryFlag) > 0)
        {
            fileAttributes |= System.IO.FileAttributes.Temporary;
        }

        if ((fileType & DiskImageEAL.FileSystemEntryType.ReparsePointFlag) > 0)
        {
            fileAttributes |= System.IO.FileAttributes.ReparsePoint;
        }

        if ((fileType & DiskImageEAL.FileSystemEntryType.CompressedFlag) > 0)
        {
            fileAttributes |= System.IO.FileAttributes.Compressed;
        }

        if ((fileType & DiskImageEAL.FileSystemEntryType.EncryptedFlag) > 0)
        {
            fileAttributes |= System.IO.FileAttributes.Encrypted;
        }

        return fileAttributes;
    }

    #endregion
}
