/*
 * Keeps an ordered list of file categories, each defined by extensions, folder prefixes and exact
 * file names, and classifies an entry by the first category that matches. SetInitialCategories
 * fills in the default set, and MigrateLegacyCategories folds an old Photo category into Picture.
 * GetFileCategory reads SharedConfig.UserSettings.FileCategories rather than the instance it is
 * called on, and falls back to the shared DefaultCategory. FileCategory instances compare equal by
 * Category alone, while GetIndex also compares Name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelsaRa.DiskCommander.LibEngine.Configuration;

namespace MelsaRa.DiskCommander.LibEngine.DataStructures
{
    [System.Serializable()]
    public class FileCategoryCollection : List<FileCategory>
    {
        /// <summary>
        /// GetFileCategory returns this one shared instance whenever nothing matches, so changes to
        /// it are seen by every caller.
        /// </summary>
        public static FileCategory DefaultCategory = new FileCategory
        {
            Category = FileCategory.CategoryType.File,
        };

        /// <summary>
        /// Extensions are stored without a leading dot; the matchers expect the dot on the value
        /// being tested instead.
        /// </summary>
        private static readonly string[] PictureExtensions =
        [
            "bmp",
            "ico",
            "jpg", "jpeg", "jpe", "jp2", "jpf", "jpx", "jxr",
            "gif",
            "png",
            "tif", "tiff",
        ];

        /// <summary>
        /// These extensions are moved from PhotoRaw to Picture during migration, and they are
        /// already present in PictureExtensions.
        /// </summary>
        private static readonly string[] FormerRawPictureExtensions = ["tif", "tiff"];

        /// <summary>
        /// Returns false only when there is no Photo category. With Photo and no Picture, Photo is
        /// retyped in place and keeps its position. With both present, Photo's lists are merged
        /// into Picture and Photo is removed. In both cases tif and tiff then move from PhotoRaw to
        /// Picture.
        /// </summary>
        public bool MigrateLegacyCategories()
        {
            var photoIndex = FindIndex(p => p.Category == FileCategory.CategoryType.Photo);
            if (photoIndex < 0)
            {
                return false;
            }

            // The category is read by index before RemoveAt runs, so the index is still valid
            // here.
            var photoCategory = this[photoIndex];
            var picture = Find(p => p.Category == FileCategory.CategoryType.Picture);
            if (picture is null)
            {
                photoCategory.Category = FileCategory.CategoryType.Picture;
                picture = photoCategory;
            }
            else
            {
                picture.Extensions = Merge(picture.Extensions, photoCategory.Extensions);
                picture.Paths = Merge(picture.Paths, photoCategory.Paths);
                picture.Files = Merge(picture.Files, photoCategory.Files);
                RemoveAt(photoIndex);
            }

            // At this point picture is non-null in both branches, so the merges below can assign
            // to it.
            var photoRaw = Find(p => p.Category == FileCategory.CategoryType.PhotoRaw);
            if (photoRaw?.Extensions is not null)
            {
                foreach (var extension in FormerRawPictureExtensions)
                {
                    // Matching ignores case, so "TIF" is removed as well. The lowercase constant
                    // is what gets added to Picture, and only when something was actually removed.
                    if (photoRaw.Extensions.RemoveAll(p => string.Equals(p, extension, StringComparison.OrdinalIgnoreCase)) > 0)
                    {
                        picture.Extensions = Merge(picture.Extensions, [extension]);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns target unchanged, even if it is null, when source is null or empty. Otherwise it
        /// creates target if needed and appends the source items it lacks, ignoring case and
        /// keeping their order. For example ["jpg"] plus ["JPG","png"] gives ["jpg","png"]. Target
        /// is changed in place and returned.
        /// </summary>
        private static List<string>? Merge(List<string>? target, List<string>? source)
        {
            if (source is null || source.Count == 0)
            {
                return target;
            }

            target ??= [];
            foreach (var item in source)
            {
                if (!target.Exists(p => string.Equals(p, item, StringComparison.OrdinalIgnoreCase)))
                {
                    target.Add(item);
                }
            }

            return target;
        }

        public void SetInitialCategories()
        {
            // Any existing categories, including custom ones, are discarded.
            Clear();

            // The spread copies the array, so later edits to the category do not change
            // PictureExtensions.
            Add(new FileCategory(FileCategory.CategoryType.Picture)
            {
                Extensions = [.. PictureExtensions]
            });

            Add(new FileCategory(FileCategory.CategoryType.PhotoRaw)
            {
                Extensions = ["dng", "crw", "cr2", "cr3", "raw", "erf", "3fr", "fff", "dcr", "dcs", "kdc", "rwl", "mef", "mfw",
                              "iiq", "mrw", "mdc", "nef", "nrw", "orf", "ori", "rw2", "pef", "srw", "x3f", "cs1", "cs4",
                              "cs16", "arw", "srf", "sr2"]
            });

            Add(new FileCategory(FileCategory.CategoryType.Video)
            {
                Extensions = ["asf", "avi", "dxr", "fla", "mov", "mp4", "mpe", "mpg", "mts", "mxf", "swf", "vob", "wmv"]
            });

            Add(new FileCategory(FileCategory.CategoryType.Music)
            {
                Extensions = ["3gp", "aa", "aac", "aax", "act", "aif", "aiff", "amr", "ape", "au", "awb", "dct", "dss", "dvf",
                              "flac", "gsm", "iklax", "ivs", "m4a", "m4b", "m4p", "mmf", "mp3", "mpc", "msv", "nmf", "nsf",
                              "ogg", "oga", "mogg", "opus", "ra", "rm", "sln", "tta", "vox", "wav", "wma", "wv", "webm", "8svx"]
            });

            Add(new FileCategory(FileCategory.CategoryType.Document)
            {
                Extensions = ["doc", "docx", "dot", "fmt", "mdz", "mpt", "one", "pot", "ppt", "pptx", "pub", "vrd", "vsd",
                              "vss", "vst", "wks", "xls", "xlsx", "xlt", "odf", "odg", "ods", "odt", "sxc", "sxd", "sxi",
                              "sxw", "123", "12m", "lwp", "prz", "wk3", "wk4", "wpd", "pdf"]
            });

            // The file entries use the root of the system folder; for example
            // "C:\Windows\System32" gives "C:\bootmgr". If GetPathRoot returns null, the entry is
            // just the bare file name.
            Add(new FileCategory(FileCategory.CategoryType.System)
            {
                Paths = [Environment.GetFolderPath(Environment.SpecialFolder.Windows)],
                Extensions = ["sys"],
                Files =
                [
                    Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? string.Empty, "bootmgr"),
                    Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? string.Empty, "BOOTNXT")
                ]
            });

            // StoreApp is added before Application because Application's Program Files prefix also
            // covers WindowsApps. With first-match classification, StoreApp wins for those paths.
            Add(new FileCategory(FileCategory.CategoryType.StoreApp)
            {
                Paths = [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps")]
            });

            Add(new FileCategory(FileCategory.CategoryType.Application)
            {
                Paths =
                [
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86)
                ],
                Extensions = ["exe", "dll"]
            });
        }

        /// <summary>
        /// Returns -1 for null or when nothing matches. It compares both Category and Name, which
        /// is stricter than Equals.
        /// </summary>
        public int GetIndex(FileCategory fileCategory)
        {
            if (fileCategory is null)
            {
                return -1;
            }
            else
            {
                // Categories are matched by both Category and Name, since default categories share an empty Name.
                return FindIndex(p => p.Category == fileCategory.Category && p.Name == fileCategory.Name);
            }
        }

        /// <summary>
        /// Uses the List indexer, so an index out of range throws ArgumentOutOfRangeException.
        /// </summary>
        public FileCategory GetItem(int index)
        {
            return this[index];
        }

        public static FileCategory GetFileCategory(string fullname, string extension, bool isFile)
        {
            // The static identity lambda hands the already-built name through without a closure.
            return GetFileCategory(fullname, static name => name, extension, isFile);
        }

        /// <summary>
        /// Each category is checked in list order: extension first, then path prefix, then exact
        /// file name when isFile is true; the first hit wins. With the initial set, "C:\Program
        /// Files\App\x.dll" is not claimed by any earlier category and falls to Application through
        /// its "dll" extension.
        /// </summary>
        public static FileCategory GetFileCategory<TState>(TState state, Func<TState, string> fullnameFactory, string extension, bool isFile)
        {
            if (SharedConfig.UserSettings.FileCategories is not null)
            {
                // The full path and file name are string-only matchers (Paths/Files).
                // Build the full path only once and only when a category actually defines
                // such a matcher and the extension check did not already settle
                // the classification.
                string? fullPath = null;

                foreach (var item in SharedConfig.UserSettings.FileCategories)
                {
                    if (item.IsFileExtensionMatching(extension))
                    {
                        return item;
                    }

                    if (item.UsesPathOrFileNames)
                    {
                        // The factory runs at most once, and only when a category that uses paths
                        // is reached before any extension match.
                        fullPath ??= fullnameFactory(state);

                        // Folders (isFile false) can match only by path prefix, never by file
                        // name.
                        if (item.IsPathMatching(fullPath) || (isFile && item.IsFileMatching(fullPath)))
                        {
                            return item;
                        }
                    }
                }
            }

            // Reached when the settings list is null or no category matches.
            return DefaultCategory;
        }
    }

    /// <summary>
    /// Describes a file category by its extensions, paths and file names.
    /// </summary>
    [System.Serializable]
    public class FileCategory
    {
        public CategoryType Category { get; set; }

        /// <summary>
        /// Empty by default; GetIndex compares it together with Category.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public List<string>? Extensions { get; set; }
        public List<string>? Paths { get; set; }
        public List<string>? Files { get; set; }

        public FileCategory()
        {
        }

        public FileCategory(CategoryType category)
        {
            Category = category;
        }

        /// <summary>
        /// Creates and returns a copy of this instance.
        /// </summary>
        /// <returns>Copy of this instance.</returns>
        public object Clone()
        {
            // MemberwiseClone is shallow, so the clone shares the Extensions, Paths and Files
            // lists with the original.
            return (FileCategory)MemberwiseClone();
        }

        /// <summary>
        /// The length check requires exactly one extra leading character, which must be a dot,
        /// before comparing the rest ignoring case. For example ".JPG" against "jpg": 4 == 3+1, [0]
        /// is '.', and the three chars from index 1 compare equal. A plain "jpg" without a dot
        /// fails.
        /// </summary>
        public bool IsFileExtensionMatching(string fileExtension)
        {
            return Extensions is not null
                && Extensions.Count > 0
                && Extensions.Exists(p => fileExtension.Length == p.Length + 1
                                          && fileExtension[0] == '.'
                                          && string.Compare(fileExtension, 1, p, 0, p.Length, StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// Whether any Paths or Files matcher is set; false for the pure-extension
        /// categories, which lets GetFileCategory skip building the full path.
        /// </summary>
        public bool UsesPathOrFileNames => (Paths is not null && Paths.Count > 0)
                                           || (Files is not null && Files.Count > 0);

        /// <summary>
        /// Case-insensitive prefix test: "C:\Windows" matches "c:\windows\system32\x.dll".
        /// </summary>
        public bool IsPathMatching(string path)
        {
            return Paths is not null
                && Paths.Count > 0
                && Paths.Exists(p => path.Length >= p.Length
                                     && string.Compare(path, 0, p, 0, p.Length, StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// Whole-string comparison that ignores case; this overload uses culture-sensitive
        /// comparison, while the span overload below is ordinal.
        /// </summary>
        public bool IsFileMatching(string file)
        {
            return Files is not null
                && Files.Count > 0
                && Files.Exists(p => string.Compare(p, file, true) == 0);
        }

        /// <summary>
        /// Allocation-free matchers working on spans.
        /// </summary>
        public bool IsFileExtensionMatching(ReadOnlySpan<char> fileExtension)
        {
            // A value needs a dot plus at least one character; after the dot is dropped it is
            // compared with each entry, ignoring case.
            if (Extensions is null || fileExtension.Length < 2 || fileExtension[0] != '.')
            {
                return false;
            }

            var extension = fileExtension[1..];
            foreach (var item in Extensions)
            {
                if (extension.Equals(item.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ordinal, case-insensitive prefix test, the same rule as the string overload.
        /// </summary>
        public bool IsPathMatching(ReadOnlySpan<char> path)
        {
            if (Paths is null)
            {
                return false;
            }

            foreach (var item in Paths)
            {
                if (path.StartsWith(item.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ordinal, case-insensitive equality of the whole name.
        /// </summary>
        public bool IsFileMatching(ReadOnlySpan<char> file)
        {
            if (Files is null)
            {
                return false;
            }

            foreach (var item in Files)
            {
                if (file.Equals(item.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Delegates to the CloudFolders held in the user settings, which adds a trailing separator
        /// to folder paths before matching them against the stored wildcard patterns.
        /// </summary>
        public static bool IsCloudMatch(string path, bool isFolder)
        {
            return SharedConfig.UserSettings.CloudFolders.IsCloudObject(path, isFolder);
        }

        /// <summary>
        /// Only Category is compared, so two Custom categories with different Names are equal here;
        /// GetHashCode uses the same field to stay consistent.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is FileCategory other && Category == other.Category;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Category);
        }

        public static bool operator ==(FileCategory? left, FileCategory? right)
            => EqualityComparer<FileCategory?>.Default.Equals(left, right);

        public static bool operator !=(FileCategory? left, FileCategory? right) => !(left == right);

        public enum CategoryType
        {
            None = 0,
            Picture = 1,
            /// <summary>
            /// SetInitialCategories never creates Photo; in the code here only
            /// MigrateLegacyCategories looks for it.
            /// </summary>
            Photo = 2,
            PhotoRaw = 3,
            Video = 4,
            Music = 5,
            Document = 6,
            File = 7,
            System = 8,
            Application = 9,
            StoreApp = 10,
            Custom = 11
        }
    }
}
