/*
 * Decides whether an abstract object's folder exists and opens files. Virtual, disk-image and
 * backup objects are handled apart from native paths. Those non-native objects count as existing
 * folders whenever they are folders, and they are never opened: OpenFile returns false for them.
 * Native objects fall through to System.IO checks or to the shell.
 */
using MelsaRa.DiskStat.FileSystem.Support;
using MelsaRa.Shared.Lib.Base.Log;

namespace MelsaRa.DiskStat.FileSystem.Abstraction.System;

public class AbstractOperations
{
    #region Methods

    public static bool DirectoryExists(AbstractObject abstractObject)
    {
        if (abstractObject is null)
        {
            return false;
        }

        if (abstractObject.IsVirtual ||
            abstractObject.IsImageDriveOrContainer ||
            abstractObject.IsBackupDriveOrContainer)
        {
            // A non-native object that is not a folder still falls through to Directory.Exists on
            // its FullPath.
            if (abstractObject.IsFolder)
            {
                return true;
            }
        }

        return global::System.IO.Directory.Exists(abstractObject.FullPath);
    }

    public static bool OpenFile(AbstractObject abstractObject)
    {
        if (abstractObject is null)
        {
            return false;
        }

        if (abstractObject.IsVirtual ||
            abstractObject.IsImageDriveOrContainer ||
            abstractObject.IsBackupDriveOrContainer)
        {
            return false;
        }

        // Only native objects reach this call; the result is whatever the shell helper reports.
        return ShellFileOperation.OpenFile(abstractObject.FullPath);
    }

    public static bool DirectoryExists(string path)
    {
        return global::System.IO.Directory.Exists(path);
    }

    public static bool OpenFile(string path)
    {
        if (global::System.IO.File.Exists(path))
        {
            // UseShellExecute lets the operating system pick the program associated with the file
            // instead of starting it as an executable.
            global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });

            return true;
        }

        return false;
    }

    #endregion
}
