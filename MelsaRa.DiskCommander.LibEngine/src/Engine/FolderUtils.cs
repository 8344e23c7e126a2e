using System.Collections.Generic;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.DiskCommander.LibEngine.Engine
{
    [System.Serializable]
    public class FolderCollection : List<string>
    {
        /// <summary>
        /// The first pattern that matches wins; an empty collection never matches.
        /// </summary>
        public bool Exists(string filePath)
        {
            foreach (var item in this)
            {
                if (StringEx.IsMatch(filePath, item))
                {
                    return true;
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
            if (folder == null)
            {
                throw new System.ArgumentNullException("folder");
            }

            // The folder is stored as a "folder\*" pattern, so Exists matches the contents of the
            // folder and not a bare folder path without a trailing separator.
            Add(System.IO.Path.Combine(folder, "*"));
        }

    }

    class FolderSet : List<string>
    {
        readonly object ListLock = new object();

        /// <summary>
        /// Adds folder to folder collection and returns index of the folder in the collection
        /// </summary>
        /// <param name="folder">Full path of folder to add.</param>
        /// <returns>Index of the added folder in collection</returns>
        public int AddFolder(string folder)
        {
            // The Contains/IndexOf check runs under the same lock as the Add, so two concurrent
            // callers cannot add the same folder twice.
            lock (ListLock)
            {
                if (Contains(folder))
                {
                    return IndexOf(folder);
                }
                else
                {
                    Add(folder);

                    // The index is taken while the lock is held, so it names the item just added
                    // by this call.
                    return Count - 1;
                }
            }
        }

        /// <summary>
        /// Returns full path of folder at specified index
        /// </summary>
        /// <param name="index">Index of folder.</param>
        /// <returns>Folder at specified index</returns>
        public string GetFolder(int index)
        {
            // Indexes come from AddFolder and stay valid because items are only appended.
            return this[index];
        }
    }
}
