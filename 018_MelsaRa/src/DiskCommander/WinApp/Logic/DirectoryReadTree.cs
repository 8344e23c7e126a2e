using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.DiskCommander.WinApp.Logic
{
    /// <summary>
    /// A background sweep over a folder's tree children: each subfolder is listed once, and asked whether
    /// it has subfolders of its own, so expanding the folder in the tree afterwards does not wait on the disk.
    /// </summary>
    internal sealed class DirectoryReadTree
    {
        private DirectoryReadTree(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>The subfolders found by <see cref="ReadChildren"/> and whether each has subfolders.</summary>
        public IReadOnlyList<(string Folder, bool HasSubFolders)> Folders { get; private set; } = Array.Empty<(string, bool)>();

        public static DirectoryReadTree Create(string path) => new(path);

        public void ReadChildren()
        {
            var folders = new List<(string, bool)>();
            foreach (string folder in Directory.EnumerateDirectories(Path))
            {
                bool hasSubFolders;
                try
                {
                    hasSubFolders = Directory.EnumerateDirectories(folder).Any();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    hasSubFolders = false;
                }
                folders.Add((folder, hasSubFolders));
            }
            Folders = folders;
        }
    }

    /// <summary>The entries of a folder of the tree on the local disk, read afresh.</summary>
    internal static class LocalFiles
    {
        /// <summary>The entries of the folder at <paramref name="path"/>; null when it is not in the tree.</summary>
        public static List<FileObject>? List(string path)
        {
            FileObject? folder = FileObject.Computer?.Find(path);
            if (folder == null)
                return null;
            var collection = new FileObjectCollection();
            collection.FindFiles(folder, null);
            return collection.ToList();
        }
    }
}
