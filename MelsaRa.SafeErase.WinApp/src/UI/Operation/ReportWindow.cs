using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

/// <summary>Shows a saved erase report: its summary and its protocol, with a button that opens the file itself.</summary>
public class ReportWindow : Window
{
    public ReportWindow(string reportPath, string baseDirectory)
    {
        Title = Path.GetFileName(reportPath);
        Width = 820;
        Height = 600;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);

        var text = new TextBox
        {
            Text = ReadReport(reportPath),
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(16),
        };
        var open = DialogLayout.Button("Open file", (_, _) => Open(reportPath, baseDirectory));
        var close = DialogLayout.Button(Strings.Tools_Close, (_, _) => Close(), true, true);
        Content = DialogLayout.Frame(text, open, close);
    }

    /// <summary>
    /// The report as text: the run's facts, its tasks, and one line per protocol entry. A file
    /// that is no report is shown as it is.
    /// </summary>
    public static string ReadReport(string reportPath)
    {
        try
        {
            // A document without a root is handled like unreadable XML and falls back to the raw
            // file text.
            XElement root = XDocument.Load(reportPath).Root ?? throw new InvalidDataException();
            var lines = new List<string>();
            foreach (XAttribute attribute in root.Attributes())
            {
                lines.Add($"{attribute.Name.LocalName}: {attribute.Value}");
            }

            lines.Add(string.Empty);
            lines.AddRange(root.Element("Tasks")?.Elements("Task").Select(task => "- " + task.Value) ?? []);
            lines.Add(string.Empty);
            foreach (XElement entry in root.Element("Entries")?.Elements("Entry") ?? [])
            {
                // Only the exact text "false" marks an error and only "true" a warning; a missing
                // attribute reads as OK. The padding keeps the message column aligned.
                string state = (string?)entry.Attribute("Result") == "false" ? "ERROR"
                    : (string?)entry.Attribute("Warning") == "true" ? "WARN " : "OK   ";
                lines.Add($"{state} {(string?)entry.Attribute("Task")}: {entry.Value}");
            }

            return string.Join(Environment.NewLine, lines);
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or InvalidDataException)
        {
            return File.ReadAllText(reportPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CommonUtilities.LogException(ex);
            // On a read failure the window shows the error message in place of the report.
            return ex.Message;
        }
    }

    private static void Open(string reportPath, string baseDirectory)
    {
        try
        {
            // Shell execute opens the file with the program registered for its type; a failure is
            // only logged and the window stays open.
            Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true, WorkingDirectory = baseDirectory });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            CommonUtilities.LogException(ex);
        }
    }
}
