/*
 * Lists the backups that HiveWriter reports for one hive file and restores a selected one once the
 * user confirms. Fill rebuilds the list from HiveWriter each time it runs, so after a restore the
 * rows match the current backups. Restored tells the caller whether any restore wrote.
 */
using System.Linq;
using System.Windows;
using MelsaRa.ValnoLio.Offline;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.ValnoLio.DeviceManager.WinApp;

/// <summary>
/// Sicherungen einer Registry-Hive ansehen und eine davon zurückspielen.
/// </summary>
public partial class BackupsDialog : Window
{
    private readonly string _hive;

    /// <summary>
    /// Fill needs both the hive path and the controls made by InitializeComponent, so it has to run
    /// last.
    /// </summary>
    public BackupsDialog(string hiveFile)
    {
        _hive = hiveFile;
        InitializeComponent();
        Fill();
    }

    /// <summary>Wahr, wenn zurückgespielt wurde.</summary>
    public bool Restored { get; private set; }

    private void Fill()
    {
        // Times use the short "g" date-and-time pattern in Loc.Culture, or in the current culture
        // when that is null.
        var rows = HiveWriter.Backups(_hive)
            .Select(b => new Row(b, b.Taken.ToString("g", Loc.Culture ?? System.Globalization.CultureInfo.CurrentCulture),
                b.BackupFile))
            .ToList();
        BackupList.ItemsSource = rows;
        IntroText.Text = Loc.Text(rows.Count == 0 ? "Backups.None" : "Backups.Text");
    }

    private void BackupList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
        RestoreButton.IsEnabled = BackupList.SelectedItem is Row;

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (BackupList.SelectedItem is not Row row)
            return;

        // Cancel is both the default and the cancel button, so Enter or Escape leaves the hive
        // untouched.
        var confirm = new MessageBoxEx.MessageBoxButtonOverride
        {
            Button2 = Loc.Text("Backups.Restore"),
            Button3 = Loc.Text("Cancel"),
            DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
            CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
        };
        if (MessageBoxEx.Show(Loc.Format("Restore.Question", _hive, row.Taken), Title,
                confirm, MessageBoxImage.Warning).Item1 != MessageBoxResult.Yes)
            return;

        var result = HiveWriter.Restore(row.Backup);
        // The |= keeps Restored true once any restore has written, even if a later one is refused.
        Restored |= result.Written;
        MessageBoxEx.Show(result.Written
                ? Loc.Format("Restore.Done", _hive) : Loc.Format("Error.Generic", result.Refusal ?? ""),
            Title, MessageBoxButton.OK, result.Written ? MessageBoxImage.Information : MessageBoxImage.Warning);
        Fill();
    }

    /// <summary>One backup of the listed file.</summary>
    public sealed record Row(HiveBackup Backup, string Taken, string File);
}
