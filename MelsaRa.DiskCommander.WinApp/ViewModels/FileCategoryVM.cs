/*
 * Wraps a FileCategory for editing and display. The getters join its Files, Paths and Extensions
 * lists, with a newline for the multi-line variants or ", " for the others. The setters split
 * edited text back into those lists and rebuild each one from scratch. Name resolves to a
 * localized label chosen by the category type, except custom categories, which show their stored
 * name. Nothing in this class raises property change notifications, so bound views see new values
 * only when they read the properties again.
 */
using System;
using System.Text.RegularExpressions;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

public class FileCategoryVM : ObservableObject
{
    public FileCategory? FileCategory { get; private set; }

    public string FilesWithNL
    {
        get
        {
            if (FileCategory?.Files is null) return "";
            return String.Join(Environment.NewLine, FileCategory.Files);
        }
    }

    public string PathsWithNL
    {
        get
        {
            if (FileCategory?.Paths is null) return "";
            return String.Join(Environment.NewLine, FileCategory.Paths);
        }
    }

    public string Files
    {
        get
        {
            if (FileCategory?.Files is null) return "";
            return String.Join(", ", FileCategory.Files);
        }
        set
        {
            if (value is not null && FileCategory is not null)
            {
                // Only Environment.NewLine separates entries, so text in the comma-joined form of
                // the getter becomes one single entry. StringSplitOptions.None keeps the empty
                // pieces that come from blank or trailing lines, and the check below drops them.
                var files = value.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                FileCategory.Files = [];
                foreach (string file in files)
                {
                    if (!String.IsNullOrEmpty(file) && !FileCategory.Files.Contains(file.ToUpperInvariant()))
                    {
                        FileCategory.Files.Add(file);
                    }
                }
            }
            else if (FileCategory is not null)
            {
                // A null value stores null, not an empty list, and both getters then return "".
                FileCategory.Files = null;
            }
        }
    }

    public string Paths
    {
        get
        {
            if (FileCategory?.Paths is null) return "";
            return String.Join(", ", FileCategory.Paths);
        }
        set
        {
            // Same rules as Files: newline split, empty lines dropped, and a null value clears the list.
            if(value is not null && FileCategory is not null)
            {
                var paths = value.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                FileCategory.Paths = [];
                foreach (string path in paths)
                {
                    if (!String.IsNullOrEmpty(path) && !FileCategory.Paths.Contains(path.ToUpperInvariant()))
                    {
                        FileCategory.Paths.Add(path);
                    }

                }
            }
            else if(FileCategory is not null)
            {
                FileCategory.Paths = null;
            }
        }
    }

    public string Extensions
    {
        get
        {
            if (FileCategory?.Extensions == null) return "";
            return string.Join(", ", FileCategory.Extensions);
        }

        set
        {
            // Null text, or text rejected by IsTextAllowedInFileExtensions, falls to the else
            // branch and sets Extensions to null, which discards the previous list.
            if (value is not null && IsTextAllowedInFileExtensions(value))
            {
                // Example: "jpg, png\r\nGIF" loses its spaces, and "\r\n" becomes a comma, giving
                // "jpg,png,GIF" and so the entries jpg, png and GIF. A lone "\n" is not replaced
                // and stays inside an entry.
                var extensions = value.Replace(" ", "").Replace("\r\n", ",").Split(',');

                // With no FileCategory, valid text is split but not stored anywhere.
                if (FileCategory is not null)
                {
                    FileCategory.Extensions = [];
                    foreach (string extension in extensions)
                    {
                        if (!String.IsNullOrEmpty(extension) && !FileCategory.Extensions.Contains(extension.ToUpperInvariant()))
                        {
                            FileCategory.Extensions.Add(extension);
                        }

                    }
                }
            }
            else if(FileCategory is not null)
            {
                FileCategory.Extensions = null;
            }
        }
    }

    /// <summary>
    /// With Multiline, ^ and $ also match at line breaks, so IsMatch succeeds when any single line
    /// consists only of letters, digits, commas and spaces. A text such as ".jpg" on its own fails.
    /// </summary>
    private static readonly Regex _regex = new(@"^[0-9a-zA-Z,\r\n ]+$", RegexOptions.Multiline);
    public static bool IsTextAllowedInFileExtensions(string text)
    {
        return _regex.IsMatch(text);
    }

    /// <summary>
    /// Held only on this view model and never written into FileCategory.
    /// </summary>
    public bool Enabled
    {
        get;
        set;
    } = true;

    public FileCategory.CategoryType? FileType
    {
        get
        {
            return FileCategory?.Category;
        }
    }

    public string Name
    {
        get
        {
            // For every built-in type this returns the resource label and ignores
            // FileCategory.Name, so a value written through the setter shows up here only for
            // Custom categories.
            return TextFromType;
        }
        set
        {
            if (FileCategory is not null)
            {
                FileCategory.Name = value ?? string.Empty;
            }
        }
    }

    string TextFromType
    {
        get
        {
            // A null FileType, which happens when FileCategory is null, matches no constant and
            // gets the all-files label, as does any unlisted value.
            return FileType switch
            {
                FileCategory.CategoryType.Photo => Resources.Category_Photo,
                FileCategory.CategoryType.PhotoRaw => Resources.Category_PhotoRaw,
                FileCategory.CategoryType.Picture => Resources.Category_Picture,
                FileCategory.CategoryType.Video=> Resources.Category_Video,
                FileCategory.CategoryType.Music => Resources.Category_Music,
                FileCategory.CategoryType.Document => Resources.Category_Document,
                FileCategory.CategoryType.File => Resources.Category_File,
                FileCategory.CategoryType.Application => Resources.Category_Application,
                FileCategory.CategoryType.System => Resources.Category_System,
                FileCategory.CategoryType.StoreApp => Resources.Category_StoreApp,
                FileCategory.CategoryType.Custom => FileCategory?.Name,
                _ => Resources.Category_AllFiles
            };
        }
    }

    public FileCategoryVM(FileCategory fileGroup)
    {
        FileCategory = fileGroup;
    }

}
