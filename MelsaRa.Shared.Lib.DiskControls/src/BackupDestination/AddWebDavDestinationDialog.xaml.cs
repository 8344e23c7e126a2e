using System;
using System.Windows;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Adds or edits a WebDAV destination: server, port, folder, TLS and login. "Test connection"
/// writes and removes a probe file with the values as typed, before anything is saved; OK stores
/// the composed URI and hands the password to the host.
/// </summary>
public partial class AddWebDavDestinationDialog : Window
{
    private readonly IBackupDestinationEnvironment _environment;
    private readonly BackupDestination? _existing;

    public AddWebDavDestinationDialog(IBackupDestinationEnvironment environment, BackupDestination? existing = null)
    {
        InitializeComponent();
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _existing = existing;
        Title = BackupDestinationItemViewModel.GetTypeDisplay(BackupDestinationType.WebDav);

        if (existing is not null)
        {
            // The separated fields are filled from the stored URI where they are still empty.
            var copy = existing.Clone();
            BackupDestinationUri.Rehydrate(copy);
            ServerTextBox.Text = copy.WebDavServerUrl;
            PortTextBox.Text = copy.WebDavPort;
            BasePathTextBox.Text = copy.WebDavBasePath;
            UseSslCheckBox.IsChecked = copy.WebDavUseSsl;
            UserTextBox.Text = copy.WebDavUsername;
            NameTextBox.Text = copy.Name;
            SetAsPrimaryCheckBox.IsChecked = copy.IsPrimary;
            if (_environment.TryGetCredential(copy.GetCredentialKey(), out var user, out var password))
            {
                if (UserTextBox.Text.Length == 0)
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

    /// <summary>Why a connection test may be needed; null hides the note.</summary>
    public string? ConnectionTestNote
    {
        get => ConnectionTestNoteText.Text;
        set
        {
            ConnectionTestNoteText.Text = value ?? string.Empty;
            ConnectionTestNoteText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>The destination the dialog produced, or null while it has not been confirmed.</summary>
    public BackupDestination? Result { get; private set; }

    private string Server => BackupDestinationUri.NormalizeRemoteUriInput(ServerTextBox.Text);

    private bool UseSsl => UseSslCheckBox.IsChecked == true;

    private string DestinationUri =>
        WebDavDestinationConnector.BuildDestinationUri(Server, PortTextBox.Text, UseSsl, BasePathTextBox.Text);

    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        // A result shown for other values would mislead.
        DestinationConnectionStatusView.Clear(StatusText);
        UpdateState();
    }

    private void UpdateState()
    {
        var valid = BackupDestinationUri.IsWellFormedRemoteUri(DestinationUri);
        OKButton.IsEnabled = valid;
        TestButton.IsEnabled = valid;
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        TestButton.IsEnabled = false;
        DestinationConnectionStatusView.ShowTesting(StatusText);
        var result = await WebDavDestinationConnector.TestAccessAsync(
            Server, PortTextBox.Text, UseSsl, BasePathTextBox.Text, UserTextBox.Text, PasswordInput.Password);
        DestinationConnectionStatusView.Show(StatusText, result);
        UpdateState();
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        var uri = DestinationUri;
        if (!BackupDestinationUri.IsWellFormedRemoteUri(uri))
            return;

        var result = _existing?.Clone() ?? new BackupDestination();
        result.Type = BackupDestinationType.WebDav;
        result.PathOrUri = uri;
        result.WebDavServerUrl = Server;
        result.WebDavPort = PortTextBox.Text.Trim();
        result.WebDavBasePath = BasePathTextBox.Text.Trim().Trim('/');
        result.WebDavUseSsl = UseSsl;
        result.WebDavUsername = UserTextBox.Text.Trim();
        result.Name = NameTextBox.Text.Trim().Length > 0 ? NameTextBox.Text.Trim() : uri;
        result.IsConfigured = true;
        if (ShowSetAsPrimaryOption)
            result.IsPrimary = SetAsPrimaryCheckBox.IsChecked == true;
        _environment.SaveCredential(result.GetCredentialKey(), result.WebDavUsername, PasswordInput.Password);

        Result = result;
        DialogResult = true;
    }
}
