/*
 * Holds exclusion patterns as strings. Folders are stored as "folder\*" wildcard patterns so that
 * Exists can test any path beneath them using the shared IsMatch extension. Exists returns true on
 * the first matching pattern.
 */
using System.Collections.Generic;
using System.IO;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.DiskStat.LibEngine.DataStructures
{
    [System.Serializable]
    public class ExcludedFileObjectCollection : List<string>
    {
        public bool Exists(string filePath)
        {
            // Null or empty paths never match, whatever patterns are stored.
            if (!string.IsNullOrEmpty(filePath))
            {
                foreach (var item in this)
                {
                    if (filePath != null && filePath.IsMatch(item))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// A null list throws before anything is added. A null entry throws from AddFolder after
        /// the earlier entries have already been added.
        /// </summary>
        public void AddFolderRange(List<string> folders)
        {
            if (folders == null)
            {
                throw new System.ArgumentNullException("folders");
            }

            foreach (var folder in folders)
            {
                this.AddFolder(folder);
            }
        }
        public void AddFolder(string folder)
        {
            if (folder == null)
            {
                throw new System.ArgumentNullException("folder");
            }
            // Path.Combine inserts the separator, so on Windows "C:\Temp" becomes "C:\Temp\*".
            System.String item = Path.Combine(folder, "*");
            base.Add(item);
        }
    }
}
