using System;
using System.Windows;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Adds or edits an S3-compatible destination: endpoint, bucket, TLS and access keys. "Test
/// connection" writes and removes a probe object with the keys as typed, before anything is saved;
/// OK stores the composed URI and hands the keys to the host.
/// </summary>
public partial class AddS3DestinationDialog : Window
{
    private readonly IBackupDestinationEnvironment _environment;
    private readonly BackupDestination? _existing;

    public AddS3DestinationDialog(IBackupDestinationEnvironment environment, BackupDestination? existing = null)
    {
        InitializeComponent();
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _existing = existing;
        Title = BackupDestinationItemViewModel.GetTypeDisplay(BackupDestinationType.S3Compatible);

        if (existing is not null)
        {
            var copy = existing.Clone();
            BackupDestinationUri.Rehydrate(copy);
            EndpointTextBox.Text = copy.S3Endpoint;
            BucketTextBox.Text = copy.S3BucketName;
            UseSslCheckBox.IsChecked = copy.S3UseSsl;
            NameTextBox.Text = copy.Name;
            SetAsPrimaryCheckBox.IsChecked = copy.IsPrimary;
            if (_environment.TryGetCredential(copy.GetCredentialKey(), out var accessKey, out var secret))
            {
                AccessKeyTextBox.Text = accessKey;
                SecretInput.Password = secret;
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

    private string Endpoint => BackupDestinationUri.NormalizeRemoteUriInput(EndpointTextBox.Text);

    private string Bucket => BucketTextBox.Text.Trim().Trim('/');

    private bool UseSsl => UseSslCheckBox.IsChecked == true;

    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        DestinationConnectionStatusView.Clear(StatusText);
        UpdateState();
    }

    private void UpdateState()
    {
        var valid = Bucket.Length > 0
            && BackupDestinationUri.IsWellFormedRemoteUri(S3DestinationConnector.BuildDestinationUri(Endpoint, Bucket, UseSsl));
        OKButton.IsEnabled = valid;
        TestButton.IsEnabled = valid;
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        TestButton.IsEnabled = false;
        DestinationConnectionStatusView.ShowTesting(StatusText);
        // No region is kept for a destination: the store adopts the one the bucket reports.
        var result = await S3DestinationConnector.TestAccessAsync(
            Endpoint, string.Empty, Bucket, string.Empty, AccessKeyTextBox.Text, SecretInput.Password, UseSsl);
        DestinationConnectionStatusView.Show(StatusText, result);
        UpdateState();
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        var uri = S3DestinationConnector.BuildDestinationUri(Endpoint, Bucket, UseSsl);
        if (Bucket.Length == 0 || !BackupDestinationUri.IsWellFormedRemoteUri(uri))
            return;

        var result = _existing?.Clone() ?? new BackupDestination();
        result.Type = BackupDestinationType.S3Compatible;
        result.PathOrUri = uri;
        result.S3Endpoint = BackupDestinationUri.NormalizeEndpointUrl(Endpoint, UseSsl);
        result.S3BucketName = Bucket;
        result.S3UseSsl = UseSsl;
        result.Name = NameTextBox.Text.Trim().Length > 0 ? NameTextBox.Text.Trim() : Bucket;
        result.IsConfigured = true;
        if (ShowSetAsPrimaryOption)
            result.IsPrimary = SetAsPrimaryCheckBox.IsChecked == true;
        _environment.SaveCredential(result.GetCredentialKey(), AccessKeyTextBox.Text.Trim(), SecretInput.Password);

        Result = result;
        DialogResult = true;
    }
}
