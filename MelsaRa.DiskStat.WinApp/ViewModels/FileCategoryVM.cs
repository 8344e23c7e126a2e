/*
 * Wraps one file category for editing, turning its file, path and extension lists into text and
 * back. Getters join each list with commas, or with line breaks in the WithNL variants. Setters
 * split the incoming text, skip empty entries and replace the whole list, and a null value sets
 * the list to null. The display name is a localized caption chosen by category type, except for
 * custom categories, which show their own stored name.
 */
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace MelsaRa.DiskStat.WinApp.ViewModels
{
    public class FileCategoryVM : ObservableObject
    {
        /// <summary>
        /// Matches text made of letters, digits, commas, spaces and line breaks; Multiline lets ^
        /// and $ also match at line breaks.
        /// </summary>
        private static readonly Regex _regex = new Regex(@"^[0-9a-zA-Z,\r\n ]+$", RegexOptions.Multiline);

        /// <summary>
        /// Set only by the constructor; every accessor tolerates null here by returning empty text
        /// or doing nothing.
        /// </summary>
        public FileCategory? FileCategory { get; private set; }

        /// <summary>
        /// Line-break-joined form, matching what the Files setter splits on.
        /// </summary>
        public String FilesWithNL
        {
            get
            {
                if (FileCategory?.Files == null)
                {
                    return "";
                }
                return String.Join(Environment.NewLine, FileCategory.Files);
            }
        }

        public String PathsWithNL
        {
            get
            {
                if (FileCategory?.Paths == null)
                {
                    return "";
                }
                return String.Join(Environment.NewLine, FileCategory.Paths);
            }
        }

        /// <summary>
        /// Reads as a comma-separated list but is written as line-separated text.
        /// </summary>
        public String Files
        {
            get
            {
                if (FileCategory?.Files == null)
                {
                    return "";
                }
                return String.Join(", ", FileCategory.Files);
            }
            set
            {
                if (value != null && FileCategory != null)
                {
                    // Splits on the platform newline only, so a comma-separated value stays a
                    // single entry. For example, "a.txt\r\nb.txt\r\n" on Windows gives a.txt,
                    // b.txt and an empty piece that is skipped.
                    String[] list = value.Split(new String[] { Environment.NewLine }, StringSplitOptions.None);
                    // The list is replaced, not merged, so earlier entries missing from the text
                    // are dropped.
                    FileCategory.Files = new List<String>();
                    foreach (String file in list)
                    {
                        if (!String.IsNullOrEmpty(file) && !FileCategory.Files.Contains(file.ToUpperInvariant()))
                        {
                            FileCategory.Files.Add(file);
                        }
                    }
                }
                else if (FileCategory != null)
                {
                    // A null value removes the list entirely instead of emptying it.
                    FileCategory.Files = null;
                }
            }
        }

        /// <summary>
        /// Same text conventions as Files, applied to the path list.
        /// </summary>
        public String Paths
        {
            get
            {
                if (FileCategory?.Paths == null)
                {
                    return "";
                }
                return String.Join(", ", FileCategory.Paths);
            }
            set
            {
                if (value != null && FileCategory != null)
                {
                    String[] list = value.Split(new String[] { Environment.NewLine }, StringSplitOptions.None);
                    FileCategory.Paths = new List<String>();
                    foreach (String path in list)
                    {
                        if (!String.IsNullOrEmpty(path) && !FileCategory.Paths.Contains(path.ToUpperInvariant()))
                        {
                            FileCategory.Paths.Add(path);
                        }
                    }
                }
                else if (FileCategory != null)
                {
                    FileCategory.Paths = null;
                }
            }
        }

        public String Extensions
        {
            get
            {
                if (FileCategory?.Extensions == null)
                {
                    return "";
                }
                return String.Join(", ", FileCategory.Extensions);
            }
            set
            {
                // Text that fails the character check sets the list to null, just as a null value
                // does.
                if (value != null && IsTextAllowedInFileExtensions(value))
                {
                    // Spaces are removed, line breaks become commas, and the text is split on
                    // commas. For example, "jpg, png\r\ngif" becomes jpg, png and gif, and a
                    // trailing comma yields an empty piece that is skipped.
                    String[] list = value.Replace(" ", "").Replace("\r\n", ",").Split(',');
                    if (FileCategory != null)
                    {
                        FileCategory.Extensions = new List<String>();
                        foreach (String extension in list)
                        {
                            if (!String.IsNullOrEmpty(extension) && !FileCategory.Extensions.Contains(extension.ToUpperInvariant()))
                            {
                                FileCategory.Extensions.Add(extension);
                            }
                        }
                    }
                }
                else if (FileCategory != null)
                {
                    FileCategory.Extensions = null;
                }
            }
        }
        /// <summary>
        /// Static, so text can be checked without an instance before it is assigned to Extensions.
        /// </summary>
        public static Boolean IsTextAllowedInFileExtensions(String text)
        {
            // Simple regex check
            return _regex.IsMatch(text);
        }

        /// <summary>
        /// Null when no category is wrapped, which makes the caption fall back to the all-files
        /// text.
        /// </summary>
        public FileCategory.CategoryType? FileType
        {
            get
            {
                if (FileCategory == null)
                {
                    return null;
                }
                return FileCategory.Category;
            }
        }
        /// <summary>
        /// Reading returns the type caption; writing stores the category's own name, which only
        /// shows through this getter for custom categories.
        /// </summary>
        public String? Name
        {
            get
            {
                return TextFromType;
            }
            set
            {
                if (FileCategory != null)
                {
                    FileCategory.Name = value ?? String.Empty;
                }
            }
        }

        /// <summary>
        /// A null or unlisted type falls to the default and shows the all-files caption.
        /// </summary>
        private String? TextFromType
        {
            get
            {
                switch (FileType)
                {
                    case FileCategory.CategoryType.None:
                        return Resources.Category_AllFiles;   // Captions comes from the resource file
                    case FileCategory.CategoryType.Photo:
                        return Resources.Category_Photo;               // Captions comes from the resource file
                    case FileCategory.CategoryType.PhotoRaw:
                        return Resources.Category_PhotoRaw;            // Captions comes from the resource file
                    case FileCategory.CategoryType.Picture:
                        return Resources.Category_Picture;             // Captions comes from the resource file
                    case FileCategory.CategoryType.Video:
                        return Resources.Category_Video;               // Captions comes from the resource file
                    case FileCategory.CategoryType.Music:
                        return Resources.Category_Music;               // Captions comes from the resource file
                    case FileCategory.CategoryType.Document:
                        return Resources.Category_Document;            // Captions comes from the resource file
                    case FileCategory.CategoryType.File:
                        return Resources.Category_File;                // Captions comes from the resource file
                    case FileCategory.CategoryType.Application:
                        return Resources.Category_Application;         // Captions comes from the resource file
                    case FileCategory.CategoryType.System:
                        return Resources.Category_System;              // Captions comes from the resource file
                    case FileCategory.CategoryType.StoreApp:
                        return Resources.Category_StoreApp;            // Captions comes from the resource file
                    case FileCategory.CategoryType.Custom:
                        // Custom categories show their stored name instead of a resource caption.
                        return FileCategory?.Name;
                    default:
                        return Resources.Category_AllFiles;            // Captions comes from the resource file
                }
            }
        }

        /// <summary>
        /// Independent of the wrapped category, and starts out true.
        /// </summary>
        public Boolean Enabled { get; set; } = true;

        public FileCategoryVM(FileCategory fileGroup)
        {
            FileCategory = fileGroup;
        }
    }
}
