using Microsoft.Win32;

namespace MelsaRa.DiskCommander.LibUI.UI;

/// <summary>
/// The file and folder dialogs of the application. Each returns the chosen path, or an empty
/// string when the user cancels.
/// </summary>
public static class FileDialogs
{
    /// <summary>
    /// Asks for an existing file. A null title or filter falls back to the general ones; a
    /// missing start folder leaves the dialog where it was last.
    /// </summary>
    public static string BrowseForFileToOpen(string? initialDirectory, string? title, string? filter, string? defaultExtension)
    {
        var dialog = new OpenFileDialog
        {
            Title = title ?? Properties.Resources.BrowseForFile_OpenFile_Title,
            Filter = filter ?? Properties.Resources.BrowseForFile_OpenFile_Filter,
            CheckFileExists = true,
            Multiselect = false
        };
        Prepare(dialog, initialDirectory, defaultExtension);
        return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
    }

    /// <summary>Asks where to save a file, proposing <paramref name="fileName"/>; an existing file is confirmed first.</summary>
    public static string BrowseForFileToSave(string? fileName, string? initialDirectory, string? title, string? filter, string? defaultExtension)
    {
        var dialog = new SaveFileDialog
        {
            Title = title ?? string.Empty,
            Filter = filter ?? Properties.Resources.BrowseForFile_OpenFile_Filter,
            FileName = fileName ?? string.Empty,
            OverwritePrompt = true
        };
        Prepare(dialog, initialDirectory, defaultExtension);
        return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
    }

    /// <summary>Asks for a folder, starting at <paramref name="initialFolder"/> when it exists.</summary>
    public static string BrowseForFolder(string? initialFolder)
    {
        var dialog = new OpenFolderDialog { Multiselect = false };
        if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder))
        {
            dialog.InitialDirectory = initialFolder;
        }
        return dialog.ShowDialog() == true ? dialog.FolderName : string.Empty;
    }

    private static void Prepare(FileDialog dialog, string? initialDirectory, string? defaultExtension)
    {
        if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }
        if (!string.IsNullOrEmpty(defaultExtension))
        {
            // The dialog wants the extension without its dot.
            dialog.DefaultExt = defaultExtension.TrimStart('.');
            dialog.AddExtension = true;
        }
    }
}
