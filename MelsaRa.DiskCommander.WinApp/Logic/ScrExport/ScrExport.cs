/*
 * Writes the full paths of the marked files to a file the user picks, one per line, and reports
 * the outcome in a message box. The dialog and message box run on the calling thread, while
 * gathering the paths and writing run on a pool thread.
 */
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.DiskCommander.WinApp.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using MelsaRa.Shared.Lib.UI.Support;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

// Exports the marked files to a .scr file.
namespace MelsaRa.DiskCommander.WinApp.Logic.ScrExport;

public class ScrExport
{
    public static async Task ExportMarkedFilesAsync()
    {
        SaveFileDialog saveFileDialog = new()
        {
            Title = Resources.ScrExport_FileDialog_Title,
            FileName = BuildDefaultFileName(),
            DefaultExt = Resources.ScrExport_FileDialog_DefaultExtension,
            Filter = Resources.ScrExport_FileDialog_Filter,
        };

        // A null result from ShowDialog counts as cancelled, so nothing is written and no message
        // appears.
        if (!(saveFileDialog.ShowDialog() ?? false))
        {
            return;
        }

        string filePath = saveFileDialog.FileName;

        bool success;
        try
        {
            // The marked paths are gathered inside the worker lambda, so that also runs off the
            // calling thread; Save reports its own failures as false rather than throwing.
            success = await Task.Run(() => Save(FileObjectCollection.GetPathsOfMarkedFiles(false), filePath));
        }
        catch (Exception ex)
        {
            // Reached only for exceptions thrown outside Save, such as while gathering the paths;
            // they are reported like a failed write.
            Logging.Internals.Log?.Error("ScrExport.ExportMarkedFilesAsync: " + ex.Message);
            success = false;
        }

        _ = MessageBoxEx.Show(
            string.Format(success ? Resources.ScrExport_FileDialog_Success : Resources.ScrExport_FileDialog_Error, filePath),
            Resources.ApplicationName,
            MessageBoxButton.OK,
            success ? MessageBoxImage.Information : MessageBoxImage.Error);
    }

    // Product name, the document name and extension from the resources' default file name,
    // and the current date.
    private static string BuildDefaultFileName()
    {
        string template = Resources.ScrExport_FileDialog_DefaultFilename;
        string extension = Path.GetExtension(template);
        string documentName = Path.GetFileNameWithoutExtension(template);

        // Example: a resource default of "Report.scr" gives the product name, "Report" and the
        // yyyy-MM-dd date separated by spaces, followed by ".scr"; the date uses invariant digits
        // whatever the current culture.
        string fileName = string.Format(
            CultureInfo.CurrentCulture,
            "{0} {1} {2}{3}",
            "ALRITRA DiskCommander",
            documentName,
            DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            extension);

        // Guard the save dialog against characters invalid in a file name.
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(invalid, '_');
        }

        return fileName;
    }

    /// <summary>
    /// Overwrites filePath as UTF-8 with one path per line; any exception is logged and turned into
    /// false.
    /// </summary>
    public static bool Save(List<string> paths, string filePath)
    {
        try
        {
            using StreamWriter sw = new(filePath, false, Encoding.UTF8);
            foreach (string path in paths)
            {
                sw.WriteLine(path);
            }

            // With no paths, neither path lines nor the notice are written.
            if (paths.Count > 0)
            {
                sw.Write(ClipboardEx.CopyrightNotice);
            }

            return true;
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error($"ScrExport.Save to '{filePath}': {ex.Message}");
            return false;
        }
    }
}
