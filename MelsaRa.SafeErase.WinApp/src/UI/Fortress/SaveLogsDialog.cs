using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Resources.Properties;
using Microsoft.Win32;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress;

/// <summary>Copies the logs of the current Fortress-mode run to a folder the user picks, such as a USB stick.</summary>
public class SaveLogsDialog : Window
{
    private readonly TextBox _folder = new() { MinWidth = 320, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _result = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };

    public SaveLogsDialog()
    {
        DialogLayout.Setup(this, Strings.FortressLogs_Save);

        var browse = new Button { Content = "…", MinWidth = 32 };
        browse.Click += (_, _) =>
        {
            var picker = new OpenFolderDialog();
            if (picker.ShowDialog(this) == true)
            {
                _folder.Text = picker.FolderName;
            }
        };
        var row = new DockPanel();
        DockPanel.SetDock(browse, Dock.Right);
        row.Children.Add(browse);
        row.Children.Add(_folder);

        var body = new StackPanel { Margin = new Thickness(20), MaxWidth = 520 };
        body.Children.Add(new TextBlock
        {
            Text = FortressLogs.Current is { Folder.Length: > 0 } run
                ? string.Format(Strings.FortressLogs_OnRamDisk, run.Folder)
                : Strings.FortressLogs_NothingToSave,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });
        body.Children.Add(row);
        body.Children.Add(_result);

        var save = DialogLayout.Button(Strings.FortressLogs_Save, (_, _) => Save(), true);
        var close = DialogLayout.Button(Strings.Tools_Close, (_, _) => Close(), false, true);
        save.IsEnabled = FortressLogs.Current is { Folder.Length: > 0 };
        Content = DialogLayout.Frame(body, save, close);
    }

    private void Save()
    {
        // Save checks again because the button alone does not guarantee a run and a destination.
        if (FortressLogs.Current is not { } run || string.IsNullOrWhiteSpace(_folder.Text))
        {
            return;
        }

        // The copy runs on the UI thread, so the dialog waits until every file is done.
        string destination = _folder.Text.Trim();
        FortressCopyOutcome outcome = FortressLogs.CopyRun(run, destination);
        // Order matters: full success first, then a partial copy with at least one file, else a
        // failure showing the error, the failed files or "nothing to save".
        _result.Text = outcome switch
        {
            { Success: true } => string.Format(Strings.FortressLogs_Saved, outcome.Result!.Copied, destination),
            { Result: { Copied: > 0 } partly } => string.Format(Strings.FortressLogs_PartlySaved, partly.Copied, destination,
                string.Join(Environment.NewLine, partly.Failed)),
            _ => string.Format(Strings.FortressLogs_SaveFailed, destination,
                outcome.Error ?? (outcome.Result is { Failed.Count: > 0 } failed ? string.Join(" ", failed.Failed) : Strings.FortressLogs_NothingToSave)),
        };
    }
}
