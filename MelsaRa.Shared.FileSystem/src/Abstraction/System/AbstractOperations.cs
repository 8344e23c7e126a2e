/*
 * Answers "does this folder exist" and "open this file" for abstract objects or raw paths.
 * Virtual, image and backup objects are settled without reading the disk, and native objects go to
 * System.IO or a shell launch.
 */
using System.Diagnostics;
using System.IO;
using MelsaRa.Shared.FileSystem.Support;

namespace MelsaRa.Shared.FileSystem.Abstraction.System;

public class AbstractOperations
{
    public static bool DirectoryExists(AbstractObject abstractObject)
    {
        if (abstractObject == null)
        {
            return false;
        }

        // Folders from virtual, image or backup sources count as existing without a disk check;
        // any other case falls through to Directory.Exists.
        if ((abstractObject.IsVirtual || abstractObject.IsImageDriveOrContainer || abstractObject.IsBackupDriveOrContainer) && abstractObject.IsFolder)
        {
            return true;
        }
        else
        {
            return Directory.Exists(abstractObject.FullPath);
        }
    }

    public static bool OpenFile(AbstractObject abstractObject)
    {
        if (abstractObject == null)
        {
            return false;
        }

        // These kinds return false before any shell call, so only native objects reach
        // ShellFileOperation.
        if (abstractObject.IsVirtual || abstractObject.IsImageDriveOrContainer || abstractObject.IsBackupDriveOrContainer)
        {
            return false;
        }

        string s = abstractObject.FullPath;
        return ShellFileOperation.OpenFile(s);
    }

    public static bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    public static bool OpenFile(string path)
    {
        // A missing path returns false; UseShellExecute starts the file through its shell
        // association.
        if (File.Exists(path))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }

        return false;
    }
}
