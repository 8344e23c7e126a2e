/*
 * Detects OneDrive folders and reports whether a path lies inside one. On construction, each
 * account under the current user's OneDrive registry key is read and its UserFolder value is
 * stored as a "folder\*" pattern. IsCloudObject matches paths against those patterns, and
 * IsCloudObjectExcluded also requires the IsExcluded switch. FolderCollection holds the patterns,
 * while FolderSet is a lock-guarded list that gives each distinct folder string one stable index.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.DiskStat.LibEngine.Engine
{
    [System.Serializable]
    public class CloudFolders
    {
        private const string HKCU_OneDriveKey = "Software\\Microsoft\\OneDrive\\Accounts";
        public bool IsExcluded { get; set; }
        public bool IsCloudObjectExcluded(string path, bool isFolder)
        {
            // When IsExcluded is false, the patterns are not consulted at all.
            return this.IsExcluded && this.IsCloudObject(path, isFolder);
        }
        public bool IsCloudObject(string path, bool isFolder)
        {
            if (isFolder)
            {
                // A trailing separator is added to folders first, so a folder path takes the same
                // "folder\" form as the prefix of the stored patterns. A null result counts as no
                // match.
                var p = FileOps.AddMissingDirectorySeparator(path);
                return p != null && this.CloudFolderList.Exists(p);
            }
            else
            {
                return this.CloudFolderList.Exists(path);
            }
        }
        /// <summary>
        /// The list is rebuilt from the registry in the constructor rather than persisted.
        /// XmlSerializer also calls the parameterless constructor, so a deserialized instance
        /// reloads it.
        /// </summary>
        [XmlIgnore]
        private readonly FolderCollection CloudFolderList = new FolderCollection();
        public CloudFolders()
        {
            InitCloudFolders();
        }
        private void InitCloudFolders()
        {
            CloudFolderList.Clear();
            CloudFolderList.AddRange(GetOneDriveFolders());
        }
        private static FolderCollection GetOneDriveFolders()
        {
            var folders = new FolderCollection();
            // Any exception is swallowed and the folders found so far are returned. A UserFolder
            // value that is not a string makes the cast throw, which ends the scan early. A
            // missing key or value simply yields fewer entries.
            try
            {
                // Look in these two registry hives
                //HKEY_CURRENT_USER\Software\Microsoft\OneDrive\Accounts\Personal
                //HKEY_CURRENT_USER\Software\Microsoft\OneDrive\Accounts\Business1
                var accoutsKey = Registry.CurrentUser.OpenSubKey(HKCU_OneDriveKey, false);
                if(accoutsKey != null)
                {
                    var names = accoutsKey.GetSubKeyNames();
                    if (names != null)
                    {
                        foreach (var name in names)
                        {
                            var accountKey = Registry.CurrentUser.OpenSubKey(HKCU_OneDriveKey + "\\" + name, false);
                            if (accountKey != null)
                            {
                                var path = accountKey.GetValue("UserFolder");
                                if (path != null)
                                {
                                    folders.Add(GetPathWithWildcard(((string)path)));
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return folders;
        }
        private static string GetPathWithWildcard(string path)
        {
            return Path.Combine(path, "*");
        }
    }

    [System.Serializable]
    public class FolderCollection : List<string>
    {
        /// <summary>
        /// There is no null or empty guard: filePath is passed straight to IsMatch for each
        /// pattern, and an empty collection returns false.
        /// </summary>
        public bool Exists(string filePath)
        {
            foreach (var item in this)
            {
                if (filePath.IsMatch(item))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A null list throws before anything is added. A null entry throws from AddFolder after
        /// the earlier entries have already been stored.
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
            // Each folder is stored as a wildcard pattern covering its contents, for example
            // "D:\Sync" becomes "D:\Sync\*".
            System.String item = Path.Combine(folder, "*");
            base.Add(item);
        }
    }

    /// <summary>
    /// Maps each distinct folder string to one index, and GetFolder maps an index back to its
    /// string.
    /// </summary>
    internal class FolderSet : List<string>
    {
        private readonly object ListLock = new object();
        public int AddFolder(string folder)
        {
            // Contains, IndexOf and the Add all run under the lock.
            lock (ListLock)
            {
                // Equality is the default ordinal, case-sensitive string comparison, so "C:\Data"
                // and "c:\data" get separate indices. Adding "A", "B", "A" returns 0, 1, 0.
                if (this.Contains(folder))
                {
                    return IndexOf(folder);
                }
                else
                {
                    Add(folder);
                    // The Count read follows the Add under the same lock, so it gives the new
                    // item's index.
                    return Count - 1;
                }
            }
        }
        /// <summary>
        /// The index must be one returned by AddFolder; any other value outside 0 to Count-1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public string GetFolder(int index)
        {
            return this[index];
        }
    }
}
