/*
 * Holds the database file extensions, with the current one first and then the legacy one, and
 * lists the matching database files found in DatabasePath. Both the filter string and the
 * directory listing are derived from the one extension list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.Shared.FileSystem
{
    public static class Config
    {
        /// <summary>
        /// Database file name extension.
        /// </summary>
        /// <remarks>
        /// MelsaRa Drives
        /// </remarks>
        public const string DatabaseFilenameExtension = "oodc";

        /// <summary>
        /// Legacy Database file name extension.
        /// </summary>
        /// <remarks>
        /// MelsaRa Directory Service
        /// </remarks>
        public const string LegacyDatabaseFilenameExtension = "oods";

        public static readonly IReadOnlyList<string> ReadableDatabaseFilenameExtensions = new[] { DatabaseFilenameExtension, LegacyDatabaseFilenameExtension };

        public static string DatabaseFilterExtensions
        {
            // With two extensions this yields "oodc;*.oods", so the caller must prepend "*." to
            // get a complete filter.
            get { return string.Join(";*.", ReadableDatabaseFilenameExtensions); }
        }

        public static string DatabasePath { get; set; } = string.Empty;

        public static List<string> DatabaseFiles
        {
            get
            {
                List<string> aR = [];

                // An empty DatabasePath makes DirectoryInfo throw an ArgumentException.
                var aDirectoryInfo = new System.IO.DirectoryInfo(DatabasePath);

                var aFiles = ReadableDatabaseFilenameExtensions
                    .SelectMany(extension => aDirectoryInfo.GetFiles($"*.{extension}"))
                    .Where(file => IsDatabaseFile(file.Name))
                    .ToArray();

                // Only bare file names are returned, sorted ordinally, not full paths.
                foreach (FileInfo aFileInfo in aFiles.OrderBy(p => p.Name))
                {
                    aR.Add(aFileInfo.Name);
                }

                return aR;
            }
        }

        public static bool IsDatabaseFile(string path)
        {
            var extension = System.IO.Path.GetExtension(path);

            // GetExtension keeps the leading dot, which is why "." is prepended here; a name
            // without an extension yields "" and matches nothing.
            return ReadableDatabaseFilenameExtensions.Any(candidate => extension.Equals("." + candidate, StringComparison.OrdinalIgnoreCase));
        }
    }
}
