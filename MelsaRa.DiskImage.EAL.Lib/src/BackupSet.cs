/*
 * Wraps a native backup set together with three native string lists for criteria, included objects
 * and excluded objects, all created when the wrapper is constructed. The add methods only append
 * strings to these lists. Build attaches all three lists to the set and returns the set's handle
 * for the engine to use. IsValidBackupCriteria screens a path before it is added as a criterion.
 */
using System;
using System.Text.RegularExpressions;

namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief This class contains a backup job to define which objects to backup
    public class BackupSet : DiskImageObjectBase
    {
        internal IntPtr backupSetCriteriaList = IntPtr.Zero;
        internal IntPtr backupSetIncludedObjects = IntPtr.Zero;
        internal IntPtr backupSetExcludedObjects = IntPtr.Zero;

        internal BackupSet(IntPtr backupSet)
        {
            diskImageObject = backupSet;
            backupSetCriteriaList = DiskImageEAL.CreateStringList();
            backupSetIncludedObjects = DiskImageEAL.CreateStringList();
            backupSetExcludedObjects = DiskImageEAL.CreateStringList();
        }

        public static BackupSet CreateBackupSet(string name)
        {
            return new BackupSet(DiskImageEAL.CreateBackupSet(name));
        }

        public void AddBackupSetCriteria(string sourceFileOrFolder)
        {
            DiskImageEAL.AddStringToList(sourceFileOrFolder, backupSetCriteriaList);
        }

        public bool IsValidBackupCriteria(string sourceFileOrFolder)
        {
            // Check for invalid characters
            // Invalid characters: |,<,>,",/
            var invalidChars = new char[] { '|', '<', '>', '"', '/' };
            if (sourceFileOrFolder.Where(q => invalidChars.Contains(q)).Any())
                return false;

            // ':' should only be used once in the whole path
            var onceValid = new char[] { ':' };
            // Example: "C:\data" passes with one colon, but "C:\a:b" has two and is rejected.
            if (sourceFileOrFolder.Where(q => onceValid.Contains(q)).Count() > 1)
                return false;

            // Check if path starts with '\\' and is not followed by another '\'
            // example: \\192.168.1.100 is valid, but \\\ is not
            if (sourceFileOrFolder.Contains("\\\\"))
            {
                // The pattern allows at most one leading pair of backslashes and rejects three at
                // the start, a bare pair, or any later pair. A path that passes is then judged by
                // IsValidUncPath alone, which skips the engine check.
                var uncRegex = @"^(?!\\\\\\)(?:\\\\(?!$))?(?!.*\\\\).*$";

                // Check if sourceFileOrFolder follows the pattern
                if (Regex.IsMatch(sourceFileOrFolder, uncRegex))
                {
                    // Check if sourceFileOrFolder is UNC
                    return IsValidUncPath(sourceFileOrFolder);
                }
                else
                    return false;
            }
            
            // Paths without a double backslash are left to the engine's storage interface to
            // judge.
            return DiskImageEAL.IsValidBackupCriteria(DiskImageEAL.storageInterface, sourceFileOrFolder);
        }

        public static bool IsValidUncPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            try
            {
                var uri = new Uri(path);
                // Uri throws on text it cannot parse, and that case returns false just like a path
                // that is not UNC.
                return uri.IsUnc;
            }
            catch (UriFormatException)
            {
                return false;
            }
        }

        internal IntPtr Build()
        {
            DiskImageEAL.AddCriteriaToBackupSet(diskImageObject, backupSetCriteriaList);
            DiskImageEAL.SetBackupSetExcludedObjects(diskImageObject, backupSetExcludedObjects);
            DiskImageEAL.SetBackupSetIncludedObjects(diskImageObject, backupSetIncludedObjects);

            return diskImageObject;
        }

        public void AddIncludedObjects(List<string> includedObjects)
        {
            // Each item is appended in list order, and duplicates are passed on as given.
            foreach(var item in includedObjects)
                DiskImageEAL.AddStringToList(item, backupSetIncludedObjects);
        }

        public void AddExcludedObjects(List<string> excludedObjects)
        {
            foreach (var item in excludedObjects)
                AddExcludedObject(item);
        }

        public void AddExcludedObject(string excludedObject)
        { DiskImageEAL.AddStringToList(excludedObject, backupSetExcludedObjects); }
    }
}
