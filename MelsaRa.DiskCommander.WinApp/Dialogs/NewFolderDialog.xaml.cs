/*
 * Asks for a folder name under a fixed parent path and keeps OK enabled only while that name is
 * usable. Each text change reruns the check, and the constructor runs it once, so an empty box
 * starts with OK disabled. The caller reads NewFolderPath and ChangeIntoCreatedFolder after the
 * dialog closes with a true result.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.UI.Support;
namespace MelsaRa.DiskCommander.WinApp.Dialogs;

/// <summary>
/// Interaction logic for NewFolderDialog.xaml
/// </summary>
public partial class NewFolderDialog : Window
{
    public string NewFolderPath => Path.Combine(PathForNewFolder, NewFolder);

    public bool ChangeIntoCreatedFolder => NewFolderDialog_ChangeIntoCreatedFolder.IsChecked ?? false;

    /// <summary>
    /// Only trailing spaces are removed, and leading spaces stay. A null text becomes an empty
    /// string, which fails the length test.
    /// </summary>
    private string NewFolder => NewFolderDialog_TextBox.Text?.TrimEnd(' ') ?? string.Empty;

    private string PathForNewFolder { get; set; }

    public NewFolderDialog(string pathForNewFolder, bool changeIntoCreatedFolder)
    {
        InitializeComponent();

        PathForNewFolder = pathForNewFolder;
        NewFolderDialog_ChangeIntoCreatedFolder.IsChecked = changeIntoCreatedFolder;

        NewFolderDialog_Info.Text = string.Format(Properties.Resources.NewFolderDialog_Info, ValidPaths.ForbiddenCharacters);

        this.CenterWindow();

        UpdateNewFolderPath();
    }

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void NewFolderPath_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateNewFolderPath();
    }

    // Check if the new folder name is valid and not yet taken
    private void UpdateNewFolderPath()
    {
        // The name is rejected if either a folder or a file already has that path.
        OKButton.IsEnabled = NewFolder.Length > 0 && ValidPaths.IsValidDirectoryName(NewFolder) &&
                             !Directory.Exists(NewFolderPath) && !File.Exists(NewFolderPath);
    }
}
