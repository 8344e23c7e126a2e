using System;
using System.Linq;
using System.Windows;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// The first step of the add flow: the user picks the kind of destination, and the dialog of that
/// kind is shown on top of this one. Closes with <see langword="true"/> once that dialog created a
/// destination; cancelling the kind's dialog returns to the choice.
/// </summary>
public partial class AddBackupDestinationDialog : Window
{
    private readonly IBackupDestinationEnvironment _environment;
    private BackupDestinationDialogOptions _options = new();

    public AddBackupDestinationDialog(IBackupDestinationEnvironment environment)
    {
        InitializeComponent();
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        FillTypes();
    }

    /// <summary>The caller's configuration; decides which kinds are offered.</summary>
    public BackupDestinationDialogOptions Options
    {
        get => _options;
        set
        {
            _options = value ?? new BackupDestinationDialogOptions();
            FillTypes();
        }
    }

    /// <summary>The destination the chosen kind's dialog created, or null.</summary>
    public BackupDestination? NewDestination { get; private set; }

    private void FillTypes()
    {
        TypeList.ItemsSource = _options.EffectiveTypes
            .Select(type => new TypeChoice(
                type,
                BackupDestinationItemViewModel.GetTypeDisplay(type),
                type == BackupDestinationType.LocalFolder ? Properties.Resources.BackupDestinations_Type_LocalFolder_Desc : string.Empty))
            .ToList();
    }

    private void Type_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: BackupDestinationType type })
            return;

        var created = BackupDestinationDialogs.ShowAdd(type, _environment, _options, this);
        if (created is null)
            return;

        NewDestination = created;
        DialogResult = true;
    }

    /// <summary>One offered kind, as the list shows it.</summary>
    private sealed record TypeChoice(BackupDestinationType Type, string Title, string Description);
}
