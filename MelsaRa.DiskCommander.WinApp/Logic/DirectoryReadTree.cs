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
        private readonly string _path;

        private DirectoryReadTree(string path)
        {
            _path = path;
        }

        public static DirectoryReadTree Create(string path) => new(path);

        public void ReadChildren()
        {
            foreach (string folder in Directory.EnumerateDirectories(_path))
            {
                try
                {
                    _ = Directory.EnumerateDirectories(folder).Any();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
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
