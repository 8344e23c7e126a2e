/*
 * Holds wildcard patterns for file objects to exclude. Each folder is stored as its path plus "*",
 * and Exists tests a file path against the stored patterns with StringEx.IsMatch, stopping at the
 * first match.
 */
using System.Collections.Generic;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.DiskCommander.LibEngine.DataStructures
{
    [System.Serializable]
    public class ExcludedFileObjectCollection : List<string>
    {
        public bool Exists(string filePath)
        {
            // A null or empty path never matches and returns false without looking at any pattern.
            if (!string.IsNullOrEmpty(filePath))
            {
                foreach (var item in this)
                {
                    if (filePath != null
                        && StringEx.IsMatch(filePath, item))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void AddFolderRange(List<string> folders)
        {
            if (folders == null)
            {
                throw new System.ArgumentNullException("folders");
            }

            foreach (var folder in folders)
            {
                AddFolder(folder);
            }
        }

        public void AddFolder(string folder)
        {
            if(folder == null)
            {
                throw new System.ArgumentNullException("folder");
            }

            // For example "C:\Temp" becomes "C:\Temp\*"; Path.Combine adds a separator only when
            // the folder doesn't already end with one.
            Add(System.IO.Path.Combine(folder, "*"));
        }
    }
}
