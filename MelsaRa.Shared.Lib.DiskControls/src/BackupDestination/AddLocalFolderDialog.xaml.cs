using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Adds or edits a local folder destination: a folder typed, browsed for or taken from one of the
/// drives the host offers (each tagged with its recommendation). A folder without room for the
/// proposed backup gets an advisory note; it does not block the dialog.
/// </summary>
public partial class AddLocalFolderDialog : Window
{
    private readonly IBackupDestinationEnvironment _environment;
    private readonly BackupDestination? _existing;
    private long _proposedBackupSize;
    private bool _nameEdited;
    private bool _settingName;

    public AddLocalFolderDialog(IBackupDestinationEnvironment environment, BackupDestination? existing = null)
    {
        InitializeComponent();
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _existing = existing;
        Title = BackupDestinationItemViewModel.GetTypeDisplay(BackupDestinationType.LocalFolder);

        if (existing is not null)
        {
            PathTextBox.Text = existing.PathOrUri;
            SetName(existing.Name);
            // A name the destination already has counts as chosen by the user.
            _nameEdited = existing.Name.Length > 0;
            SetAsPrimaryCheckBox.IsChecked = existing.IsPrimary;
        }

        FillDrives();
        UpdateState();
    }

    /// <summary>Whether the "use as primary" check box is shown.</summary>
    public bool ShowSetAsPrimaryOption
    {
        get => SetAsPrimaryCheckBox.Visibility == Visibility.Visible;
        set => SetAsPrimaryCheckBox.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The size of the backup to come, in bytes; zero or less is unknown.</summary>
    public long ProposedBackupSize
    {
        get => _proposedBackupSize;
        set
        {
            _proposedBackupSize = value;
            FillDrives();
            UpdateState();
        }
    }

    /// <summary>The destination the dialog produced, or null while it has not been confirmed.</summary>
    public BackupDestination? Result { get; private set; }

    private void FillDrives()
    {
        var rows = _environment.GetDriveCandidates().Select(candidate =>
        {
            var row = new BackupDestinationItemViewModel(new BackupDestination
            {
                Name = candidate.DisplayName,
                PathOrUri = candidate.RootPath,
                FreeSpace = candidate.FreeSpace,
                TotalSpace = candidate.TotalSpace,
            });
            DriveRecommendations.ApplyTag(row, DriveRecommendations.Evaluate(
                candidate.Kind, candidate.FreeSpace, candidate.HoldsBackupSource, _proposedBackupSize));
            return row;
        }).ToList();

        DriveList.ItemsSource = rows;
        DrivesPanel.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DriveList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DriveList.SelectedItem is BackupDestinationItemViewModel drive)
            PathTextBox.Text = drive.PathOrUri;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var chosen = _environment.BrowseForFolder(PathTextBox.Text.Trim());
        if (!string.IsNullOrEmpty(chosen))
            PathTextBox.Text = chosen;
    }

    private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Until the user types a name of their own, the name follows the folder.
        if (!_nameEdited)
            SetName(BackupDestinationNaming.ForLocalFolder(PathTextBox.Text.Trim()));
        UpdateState();
    }

    private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_settingName)
            _nameEdited = NameTextBox.Text.Length > 0;
    }

    private void SetName(string name)
    {
        _settingName = true;
        NameTextBox.Text = name;
        _settingName = false;
    }

    /// <summary>Enables OK for a usable folder and shows the note that goes with it.</summary>
    private void UpdateState()
    {
        var path = PathTextBox.Text.Trim();
        var check = PathValidator.CheckFolder(path, _proposedBackupSize > 0 ? (ulong)_proposedBackupSize : null);
        OKButton.IsEnabled = check is PathCheckResult.Valid or PathCheckResult.FolderDoesNotExist or PathCheckResult.MissingSpace;

        string? note = check switch
        {
            _ when path.Length == 0 => null,
            PathCheckResult.Valid => null,
            PathCheckResult.FolderDoesNotExist => Properties.Resources.SelectTargetFileControl_FolderWillBeCreated,
            PathCheckResult.MissingSpace => string.Format(Properties.Resources.SummaryBackupControl_Storage_DoesNotFit_Detail, MissingSpaceText(path)),
            _ => Properties.Resources.SelectTargetFileControl_Compact_InvalidPath
        };
        TextBlockHelper.SetFormattedText(PathNoteText, note);
        PathNoteText.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private string MissingSpaceText(string path)
    {
        var free = new DriveInfoEx(path).FSProperties?.FreeBytes ?? 0;
        return MelsaRa.Shared.Lib.UI.Converter.Converter.ConvertBytes(Math.Max(0, _proposedBackupSize - free), 2, true) ?? string.Empty;
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        var path = PathTextBox.Text.Trim();
        var result = _existing?.Clone() ?? new BackupDestination();
        result.Type = BackupDestinationType.LocalFolder;
        result.PathOrUri = path;
        result.Name = NameTextBox.Text.Trim().Length > 0 ? NameTextBox.Text.Trim() : BackupDestinationNaming.ForLocalFolder(path);
        result.IsConfigured = true;
        if (ShowSetAsPrimaryOption)
            result.IsPrimary = SetAsPrimaryCheckBox.IsChecked == true;

        Result = result;
        DialogResult = true;
    }
}
