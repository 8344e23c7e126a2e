using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.DiskCommander.WinApp.Logic
{
    /// <summary>The folders of the user's own files, where a search for duplicates of one's own files looks.</summary>
    internal static class OwnFilesSearch
    {
        private static readonly Environment.SpecialFolder[] Folders =
        {
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.MyMusic,
            Environment.SpecialFolder.MyVideos,
            Environment.SpecialFolder.Desktop,
        };

        /// <summary>The tree nodes of the user's folders that exist, each once, Downloads included.</summary>
        public static IReadOnlyList<FileObject> Roots()
        {
            var paths = Folders.Select(Environment.GetFolderPath)
                .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"))
                .Where(path => !string.IsNullOrEmpty(path) && Directory.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            var roots = new List<FileObject>();
            foreach (string path in paths)
            {
                if (FileObject.Computer?.Find(path) is { } node && !roots.Contains(node))
                    roots.Add(node);
            }
            return roots;
        }
    }

    /// <summary>Hands files to other programs.</summary>
    internal static class ExternalApplication
    {
        /// <summary>
        /// Opens Explorer on the folder of <paramref name="path"/> with the file selected (as the result
        /// bar does, which logs a failure); false for no path.
        /// </summary>
        public static bool ShowInExplorer(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            Main.Content.ShowFileInExplorer(path);
            return true;
        }
    }
}
