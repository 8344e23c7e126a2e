using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.FileSystem.Support;

public class ShellFileOperation
{
    [Flags]
    public enum FileOperationFlags : ushort
    {
        /// <summary>
        /// Don't display progress UI (confirm prompts may be displayed still)
        /// </summary>
        FOF_SILENT = 0x0004,
        /// <summary>
        /// Automatically rename the source files to avoid the collisions
        /// </summary>
        FOF_RENAMEONCOLLISION = 0x0008,
        /// <summary>
        /// Don't display confirmation UI, assume "yes" for cases that can be bypassed, "no" for those that can not
        /// </summary>
        FOF_NOCONFIRMATION = 0x0010,
        /// <summary>
        /// Fill in SHFILEOPSTRUCT.hNameMappings.  Must be freed using SHFreeNameMappings
        /// </summary>
        FOF_WANTMAPPINGHANDLE = 0x0020,
        /// <summary>
        /// Enable undo including Recycle behavior for IFileOperation::Delete()
        /// </summary>
        FOF_ALLOWUNDO = 0x0040,
        /// <summary>
        /// Only operate on the files (non folders), both files and folders are assumed without this
        /// </summary>
        FOF_FILESONLY = 0x0080,
        /// <summary>
        /// Means don't show names of files
        /// </summary>
        FOF_SIMPLEPROGRESS = 0x0100,
        /// <summary>
        /// Don't display an error UI
        /// </summary>
        FOF_NOERRORUI = 0x0400,
        /// <summary>
        /// Warn when an item is deleted permanently instead of being sent to the recycle bin
        /// </summary>
        FOF_WANTNUKEWARNING = 0x4000,
        /// <summary>
        /// Do not ask the user to confirm a directory creation.
        /// </summary>
        FOF_NOCONFIRMMKDIR = 0x0200,
        /// <summary>
        /// Do not copy the security attributes of a file.
        /// </summary>
        FOF_NOCOPYSECURITYATTRIBS = 0x0800,
        /// <summary>
        /// The target names multiple destination files, one for each source file
        /// </summary>
        FOF_MULTIDESTFILES = 0x0001,
        /// <summary>
        /// No documentation; kept only so the flag set matches the shell values.
        /// </summary>
        FOF_CONFIRMMOUSE = 0x0002
    }

    public enum FileOperationType : uint
    {
        /// <summary>
        /// Move the objects
        /// </summary>
        FO_MOVE = 0x0001,
        /// <summary>
        /// Copy the objects
        /// </summary>
        FO_COPY = 0x0002,
        /// <summary>
        /// Delete (or recycle) the objects
        /// </summary>
        FO_DELETE = 0x0003,
        /// <summary>
        /// Rename the object(s)
        /// </summary>
        FO_RENAME = 0x0004
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        [MarshalAs(UnmanagedType.U4)]
        public FileOperationType wFunc;
        public string pFrom;
        public string pTo;
        /// <summary>
        /// The flags are a 16 bit field in the native structure, hence the ushort enum.
        /// </summary>
        public FileOperationFlags fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string lpszProgressTitle;
    }


    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);

    /// <summary>
    /// Moves a file or directory and its contents to the Recycle Bin
    /// </summary>
    /// <param name="path">Location of directory or file to recycle</param>
    /// <returns>True if the directory was successfully moved to the recycle bin, false otherwise</returns>
    public static bool MoveToRecycleBin(string path)
    {
        return MoveToRecycleBin(new List<string> { path });
    }

    /// <summary>
    /// Moves the specified files to the recycle bin
    /// </summary>
    /// <param name="paths">A string list of files to send to the recycle bin.</param>
    /// <returns>True if the file was successfully sent to the Recycle bin, flase otherwise</returns>
    public static bool MoveToRecycleBin(System.Collections.Generic.List<string> paths)
    {
        return Send(ShellFileOperation.FileOperationType.FO_DELETE,
            // Tell windows to allow undo and to warn when the files cannot be recycled
            ShellFileOperation.FileOperationFlags.FOF_ALLOWUNDO
            | ShellFileOperation.FileOperationFlags.FOF_WANTNUKEWARNING, paths);
    }

    /// <summary>
    /// Deletes the specified files permanently.
    /// </summary>
    /// <param name="paths">A string list of files to delete.</param>
    /// <returns>True if the file was successfully deleted, flase otherwise</returns>
    public static bool DeletePermanently(System.Collections.Generic.List<string> paths)
    {
        return Send(ShellFileOperation.FileOperationType.FO_DELETE,
            // Tell windows not to ask the user for a confirmation
            ShellFileOperation.FileOperationFlags.FOF_NOCONFIRMATION, paths);
    }

    /// <summary>
    /// Copys the specified file to the new location.
    /// If the file exists, if will be renamed with a "- Copy" suffix.
    /// </summary>
    /// <param name="paths">A list of sources files to copy.</param>
    /// <param name="targetPath">The target path or file name to copy to.</param>
    /// <returns>True if the file was successfully copied, flase otherwise</returns>
    public static bool Copy(System.Collections.Generic.List<string> paths, string targetPath)
    {
        return Copy(paths, targetPath, true);
    }

    /// <summary>
    /// Moves the specified file to the new location.
    /// If the file exists, if will be renamed with a "- Copy" suffix.
    /// </summary>
    /// <param name="paths">A list of sources files to move</param>
    /// <param name="targetPath">The target path or file name to move to.</param>
    /// <returns>True if the file was successfully moved, flase otherwise</returns>
    public static bool Move(System.Collections.Generic.List<string> paths, string targetPath)
    {
        return Move(paths, targetPath, true);
    }

    /// <summary>
    /// Copys the specified file to the new location.
    /// </summary>
    /// <param name="paths">A list of sources files to copy.</param>
    /// <param name="targetPath">The target path or file name to copy to.</param>
    /// <param name="renameOnCollision">If the file exists, if will be renamed with a "- Copy" suffix.</param>
    /// <returns>True if the file was successfully copied, flase otherwise</returns>
    public static bool Copy(System.Collections.Generic.List<string> paths, string targetPath, bool renameOnCollision)
    {
        return Send(ShellFileOperation.FileOperationType.FO_COPY,
            renameOnCollision ? ShellFileOperation.FileOperationFlags.FOF_RENAMEONCOLLISION : 0, paths, targetPath);
    }

    /// <summary>
    /// Moves the specified file to the new location.
    /// </summary>
    /// <param name="paths">A list of sources files to move</param>
    /// <param name="targetPath">The target path or file name to move to.</param>
    /// <param name="renameOnCollision">If the file exists, if will be renamed with a "- Copy" suffix.</param>
    /// <returns>True if the file was successfully moved, flase otherwise</returns>
    public static bool Move(System.Collections.Generic.List<string> paths, string targetPath, bool renameOnCollision)
    {
        return Send(ShellFileOperation.FileOperationType.FO_MOVE,
            renameOnCollision ? ShellFileOperation.FileOperationFlags.FOF_RENAMEONCOLLISION : 0, paths, targetPath);
    }

    /// <summary>
    /// Send a Windows File Operation request.
    /// </summary>
    /// <param name="type">The operation to perform.</param>
    /// <param name="flags">Flags that modify the behavior of the operation.</param>
    /// <param name="paths">A string list of paths. This is a list of source paths that need to be acted upon. The file name can be omitted and it will take all files based on the file spec.</param>
    /// <param name="targetPath">A target path. This parameter must always be a valid path. When multiple source files are specified, this parameter is always treated like a directory name. When copying or moving files, this may be the name to which the file is to be moved or copied.</param>
    /// <returns>True if the file operation was successfully sent.</returns>
    private static bool Send(ShellFileOperation.FileOperationType type, ShellFileOperation.FileOperationFlags flags,
        System.Collections.Generic.List<string> paths, string targetPath = null)
    {
        try
        {
            if (paths == null || paths.Count == 0)
                return false;

            //Initialize structure
            var fileop = new SHFILEOPSTRUCT();
            fileop.wFunc = type;

            //Create source buffer
            foreach (string path in paths)
            {
                // The shell expects a list of names each ended by a null character.
                fileop.pFrom = fileop.pFrom + path + '\0';
            }

            // A second null ends the whole list; without it the shell reads past the last name.
            fileop.pFrom = fileop.pFrom + '\0';
            fileop.fFlags = flags;

            if (targetPath != default)
                fileop.pTo = targetPath + '\0' + '\0';
               
            //Call the operation
            int result = SHFileOperation(ref fileop);

            //All done
            return result == 0 && !fileop.fAnyOperationsAborted;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes the specified file completely silent
    /// ...No recycle bin, undo capability, or Dialogs,
    /// on-error
    /// </summary>
    /// <param name="path">A string path (or file name).</param>
    public static bool DeleteCompletelySilent(string path)
    {
        return deleteFile(path,
            ShellFileOperation.FileOperationFlags.FOF_NOCONFIRMATION
                          | ShellFileOperation.FileOperationFlags.FOF_SILENT
                          | ShellFileOperation.FileOperationFlags.FOF_NOERRORUI);
    }

    /// <summary>
    /// Deletes the specifed file with one or more
    /// FileOperationFlags
    /// </summary>
    /// <param name="path">A string path.</param>
    /// <param name="flags">One or more <see cref="ShellFileOperation.FileOperationFlags"/> modifications relative to deletion to be applied.</param>
    private static bool deleteFile(string path, ShellFileOperation.FileOperationFlags flags)
    {
        try
        {
            //Create the structure that tells Windows what we want to do
            var fileop = new SHFILEOPSTRUCT();
            //Add the delete flag
            fileop.wFunc = ShellFileOperation.FileOperationType.FO_DELETE;
            // A double null ends the one entry list as Send does for many paths.
            fileop.pFrom = path + '\0' + '\0';
            fileop.fFlags = flags;
            return SHFileOperation(ref fileop) == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a file with the operating system but does not wait for the app to be finished.
    /// </summary>
    /// <param name="path">The file to open.</param>
    /// <returns>True if the file exists and was started, false otherwise.</returns>
    public static bool OpenFile(string path)
    {
        try
        {
            bool fileExists = System.IO.File.Exists(path);

            // Paths of 260 characters or more may fail the plain check, so they are tried again
            // with the long path prefix.
            if (path.Length >= 260 && fileExists == false)
            {
                if ( path.StartsWith( @"\\?\" ) == false )
                {
                    string ipath = System.IO.Path.GetFullPath(path);
                    string statement = @"\\?\" + ipath;
                    fileExists = System.IO.File.Exists(statement);
                }
            }

            if ( fileExists )
            {
                Process process = new Process();
                // The original path is started, not the prefixed one, and shell execute opens it
                // with its associated program.
                process.StartInfo.FileName = path;
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.Verb = "open";

                process.Start();
                return true;
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
