/*
 * An ordered list of file categories, with a built-in default set and lookup helpers.
 * SetInitialCategories replaces the contents with fixed categories identified by extension, folder
 * or exact file path. GetFileCategory walks the user settings' category list in order and returns
 * the first category whose path, file or extension test succeeds. If none succeeds, it falls back
 * to a shared default File category. Because the first match wins, the list order decides which
 * category an item gets when several could apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using MelsaRa.DiskStat.LibEngine.Configuration;

namespace MelsaRa.DiskStat.LibEngine.DataStructures
{
    [System.Serializable]
    public class FileCategoryCollection : List<FileCategory>
    {
        public void SetInitialCategories()
        {
            // Clearing first makes this a reset: any categories added or edited earlier are
            // dropped.
            base.Clear();
            // Extensions are listed in lower case and without a leading dot.
            base.Add(new FileCategory(FileCategory.CategoryType.Picture)
            {
                Extensions = new List<string>
                {
                    "bmp", "ico"
                }
            });
            base.Add(new FileCategory(FileCategory.CategoryType.Photo)
            {
                Extensions = new List<string>
                {
                    "jpg", "jpeg", "jpe", "jp2", "jpf", "jpx", "jxr", "gif", "png"
                }
            });
            base.Add(new FileCategory(FileCategory.CategoryType.PhotoRaw)
            {
                Extensions = new List<string>
                {
                    "dng", "tif", "tiff", "crw", "cr2", "cr3", "raw", "erf", "3fr", "fff",
                    "dcr", "dcs", "kdc", "rwl", "mef", "mfw", "iiq", "mrw", "mdc", "nef",
                    "nrw", "orf", "ori", "rw2", "pef", "srw", "x3f", "cs1", "cs4", "cs16", "arw", "srf", "sr2"
                }
            });
            base.Add(new FileCategory(FileCategory.CategoryType.Video)
            {
                Extensions = new List<string>
                {
                    "asf", "avi", "dxr", "fla", "mov", "mp4", "mpe", "mpg", "mts", "mxf", "swf", "vob", "wmv"
                }
            });
            base.Add(new FileCategory(FileCategory.CategoryType.Music)
            {
                Extensions = new List<string>
                {
                    "3gp", "aa", "aac", "aax", "act", "aif", "aiff", "amr", "ape", "au",
                    "awb", "dct", "dss", "dvf", "flac", "gsm", "iklax", "ivs", "m4a", "m4b", "m4p",
                    "mmf", "mp3", "mpc", "msv", "nmf", "nsf", "ogg", "oga", "mogg", "opus", "ra", "rm",
                    "sln", "tta", "vox", "wav", "wma", "wv", "webm", "8svx"
                }
            });
            base.Add(new FileCategory(FileCategory.CategoryType.Document)
            {
                Extensions = new List<string>
                {
                    "doc", "docx", "dot", "fmt", "mdz", "mpt", "one", "pot", "ppt", "pptx", "pub",
                    "vrd", "vsd", "vss", "vst", "wks", "xls", "xlsx", "xlt", "odf", "odg", "ods", "odt",
                    "sxc", "sxd", "sxi", "sxw", "123", "12m", "lwp", "prz", "wk3", "wk4", "wpd", "pdf"
                }
            });
            // An item falls into System through the Windows folder, the "sys" extension, or one of
            // two boot files at the root of the drive holding the system folder. For a system
            // folder of C:\Windows\system32 the root is C:\, giving C:\bootmgr. If GetPathRoot
            // returns null, the ?? leaves only the bare file name.
            base.Add(new FileCategory(FileCategory.CategoryType.System)
            {
                Paths= new List<string>
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                },
                Extensions = new List<string>
                {
                    "sys"
                },
                Files = new List<string>
                {
                    Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? string.Empty, "bootmgr"),
                    Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? string.Empty, "BOOTNXT")
                }
            });
            // StoreApp comes before Application, whose paths include Program Files itself. Because
            // lookup takes the first match in list order, this order decides the result when both
            // categories' tests succeed for the same path.
            base.Add(new FileCategory(FileCategory.CategoryType.StoreApp)
            {
                Paths = new List<string>
                {
                    Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "WindowsApps")
                }
            });
            base.Add(new FileCategory(FileCategory.CategoryType.Application)
            {
                Paths = new List<string>
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86)
                },
                Extensions = new List<string>
                {
                    "exe", "dll"
                }
            });
        }

        public int GetIndex(FileCategory fileCategory)
        {
            // Categories are compared by Category and Name, since default categories share an
            // empty Name; returns -1 for null or when no category matches.
            return fileCategory == null ? -1 : base.FindIndex(p => p.Category == fileCategory.Category && p.Name == fileCategory.Name);
        }

        /// <summary>
        /// This is a plain indexer: an index outside 0 to Count-1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public FileCategory GetItem(int index)
        {
            return base[index];
        }

        /// <summary>
        /// A single shared, mutable instance returned for every unmatched item, so changing its
        /// fields affects every caller that received it.
        /// </summary>
        public static FileCategory DefaultCategory = new FileCategory()
        {
            Category = FileCategory.CategoryType.File
        };

        public static FileCategory GetFileCategory(string fullname, string extension, bool isFile)
        {
            return GetMatchingCategory(fullname, extension, isFile);
        }
        /// <summary>
        /// This reads SharedConfig.UserSettings.FileCategories rather than this instance, so it
        /// works without a collection object; a null list yields DefaultCategory. The exact-file
        /// test runs only when isFile is true, while the path and extension tests also run for
        /// folders.
        /// </summary>
        private static FileCategory GetMatchingCategory(string fullname, string extension, bool isFile)
        {
            if (SharedConfig.UserSettings.FileCategories != null)
                foreach (var fileCategory in SharedConfig.UserSettings.FileCategories)
                {
                    if (fileCategory.IsPathMatching(fullname) || (isFile && fileCategory.IsFileMatching(fullname)) || fileCategory.IsFileExtensionMatching(extension))
                    {
                        return fileCategory;
                    }
                }
            return DefaultCategory;
        }
    }
}
