using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Puts texts on the clipboard or into Notepad, optionally with the product's notice.</summary>
public static class ClipboardEx
{
    /// <summary>The trailer added below exported lists: a blank line and "Created with &lt;product&gt;".</summary>
    public static string CopyrightNotice =>
        Environment.NewLine + Environment.NewLine + "Created with " + ProductName + Environment.NewLine;

    private static string ProductName =>
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyProductAttribute>()?.Product
        ?? Assembly.GetEntryAssembly()?.GetName().Name
        ?? "MelsaRa";

    /// <summary>
    /// Copies the text to the clipboard, with <see cref="CopyrightNotice"/> appended when asked.
    /// The clipboard is retried for a moment while another program holds it; when it stays
    /// locked the text is not copied.
    /// </summary>
    public static async Task CopyTo(string? text, bool addCopyrightNotice)
    {
        string content = Compose(text, addCopyrightNotice);
        for (int attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(content, true);
                return;
            }
            catch (COMException)
            {
                // CLIPBRD_E_CANT_OPEN: another process has the clipboard open.
                await Task.Delay(50);
            }
        }
    }

    /// <summary>Writes the text to a temporary file and opens it in Notepad.</summary>
    public static void SendTextToNotepad(string? text, bool addCopyrightNotice)
    {
        string file = Path.Combine(Path.GetTempPath(), "Paths_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".txt");
        File.WriteAllText(file, Compose(text, addCopyrightNotice), System.Text.Encoding.UTF8);
        Process.Start(new ProcessStartInfo("notepad.exe", "\"" + file + "\"") { UseShellExecute = true });
    }

    internal static string Compose(string? text, bool addCopyrightNotice)
    {
        return (text ?? string.Empty) + (addCopyrightNotice ? CopyrightNotice : string.Empty);
    }
}
