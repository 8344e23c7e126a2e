using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup;

/// <summary>
/// The two buttons of the add-source menu. Once loaded, it takes the icon
/// templates `Backup.AddFolder` / `Backup.AddFile` from the host's resources,
/// if present. Clicks are raised via `AddFolderRequested` / `AddFileRequested`.
/// </summary>
public partial class AddSourceMenu : UserControl
{
    public event EventHandler? AddFolderRequested;
    public event EventHandler? AddFileRequested;

    public AddSourceMenu()
    {
        InitializeComponent();
        // Resources are resolved on Loaded rather than in the constructor because only then is the
        // control in the host's tree; before that, TryFindResource cannot see the host's
        // templates.
        Loaded += (_, _) => UseHostIcons();
    }

    private void UseHostIcons()
    {
        // A missing key or a resource that is not a DataTemplate leaves the icon's existing
        // template as it was.
        if (TryFindResource("Backup.AddFolder") is DataTemplate folder)
            FolderIcon.ContentTemplate = folder;
        if (TryFindResource("Backup.AddFile") is DataTemplate file)
            FileIcon.ContentTemplate = file;
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e) =>
        AddFolderRequested?.Invoke(this, EventArgs.Empty);

    private void AddFile_Click(object sender, RoutedEventArgs e) =>
        AddFileRequested?.Invoke(this, EventArgs.Empty);
}
