using System;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Adds or edits a network share destination. On OK the host connects the share with the given
/// credentials and checks that it can be used; only then is the destination accepted and the
/// credentials handed to the host.
/// </summary>
public partial class AddNetworkShareDialog : Window
{
    private readonly IBackupDestinationEnvironment _environment;
    private readonly BackupDestination? _existing;
    private bool _nameEdited;
    private bool _settingName;

    public AddNetworkShareDialog(IBackupDestinationEnvironment environment, BackupDestination? existing = null)
    {
        InitializeComponent();
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _existing = existing;
        Title = BackupDestinationItemViewModel.GetTypeDisplay(BackupDestinationType.NetworkShare);

        if (existing is not null)
        {
            PathTextBox.Text = existing.PathOrUri;
            SetName(existing.Name);
            _nameEdited = existing.Name.Length > 0;
            SetAsPrimaryCheckBox.IsChecked = existing.IsPrimary;
            if (_environment.TryGetCredential(existing.GetCredentialKey(), out var user, out var password))
            {
                UserTextBox.Text = user;
                PasswordInput.Password = password;
            }
        }

        UpdateState();
    }

    /// <summary>Whether the "use as primary" check box is shown.</summary>
    public bool ShowSetAsPrimaryOption
    {
        get => SetAsPrimaryCheckBox.Visibility == Visibility.Visible;
        set => SetAsPrimaryCheckBox.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The destination the dialog produced, or null while it has not been confirmed.</summary>
    public BackupDestination? Result { get; private set; }

    private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_nameEdited)
            SetName(BackupDestinationNaming.ForLocalFolder(PathTextBox.Text.Trim()));
        DestinationConnectionStatusView.Clear(StatusText);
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

    private void UpdateState() =>
        OKButton.IsEnabled = ShareRoot(PathTextBox.Text.Trim()) is not null;

    /// <summary>"\\server\share" of a UNC path, or null when the path names no share.</summary>
    private static string? ShareRoot(string path)
    {
        if (BackupDestinationUri.DetermineType(path) != BackupDestinationType.NetworkShare)
            return null;

        var parts = path[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? @"\\" + parts[0] + @"\" + parts[1] : null;
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        var path = PathTextBox.Text.Trim();
        var root = ShareRoot(path);
        if (root is null)
            return;

        var user = UserTextBox.Text.Trim();
        var password = PasswordInput.Password;
        using (new WaitCursor())
        {
            // Connecting only makes the share available; whether it can be used is asked after.
            _environment.ConnectNetworkShare(root, user, password);
            if (!_environment.IsNetworkShareAccessible(root))
            {
                DestinationConnectionStatusView.Show(StatusText,
                    DestinationConnectionResult.Failed(DestinationConnectionFailure.Unknown));
                return;
            }
        }

        var result = _existing?.Clone() ?? new BackupDestination();
        result.Type = BackupDestinationType.NetworkShare;
        result.PathOrUri = path;
        result.Name = NameTextBox.Text.Trim().Length > 0 ? NameTextBox.Text.Trim() : BackupDestinationNaming.ForLocalFolder(path);
        result.IsConfigured = true;
        if (ShowSetAsPrimaryOption)
            result.IsPrimary = SetAsPrimaryCheckBox.IsChecked == true;
        if (user.Length > 0)
            _environment.SaveCredential(result.GetCredentialKey(), user, password);

        Result = result;
        DialogResult = true;
    }
}
