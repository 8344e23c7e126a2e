using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.SafeErase.WinApp.UI.Files;

/// <summary>The page for erasing chosen files and folders.</summary>
public partial class FilesFoldersView : UserControl, INavigationPage
{
    /// <summary>
    /// The list the page shows, kept in the order the paths were added; Add skips a path that is
    /// already listed.
    /// </summary>
    private readonly ObservableCollection<string> _paths = [];
    private readonly WizardStepButtons _buttons = new()
    {
        PreviousVisible = true,
        PreviousCancel = true,
        NextVisible = true,
    };

    public FilesFoldersView()
    {
        InitializeComponent();
        PathList.ItemsSource = _paths;
        // The Remove button follows the selection, so each selection change re-evaluates it.
        PathList.SelectionChanged += (_, _) => UpdateState();
        Footer.NextText = Strings.Files_Action;
        Footer.IsNextDanger = true;
        Footer.MovePreviousCallback = () => MainWindow.Instance?.NavigateTo(NavTarget.Start);
        Footer.MoveNextCallback = StartErase;
        MethodPicker.SelectedMethod = SharedConfig.UserSettings.StdMethod;
        UpdateState();
    }

    public int HelpTopicId => 200;

    public void OnNavigatedTo(object? parameter) => UpdateState();

    public bool CanNavigateAway() => true;

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Filter = Strings.Files_Filter };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            Add(dialog.FileNames);
        }
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Multiselect = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            Add(dialog.FolderNames);
        }
    }

    private void Add(IEnumerable<string> paths)
    {
        // The check compares the strings exactly, so the same path written in another letter case
        // is listed twice.
        foreach (string path in paths.Where(path => !_paths.Contains(path)))
        {
            _paths.Add(path);
        }

        UpdateState();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first because removing an item changes SelectedItems while it is
        // being enumerated.
        foreach (string path in PathList.SelectedItems.Cast<string>().ToList())
        {
            _paths.Remove(path);
        }

        UpdateState();
    }

    private void UpdateState()
    {
        RemoveButton.IsEnabled = PathList.SelectedItems.Count > 0;
        // Next stays off until at least one path is listed.
        _buttons.NextEnabled = _paths.Count > 0;
        Footer.UpdateWizardButtons(_buttons);
    }

    /// <summary>Queues the chosen paths as one task and starts it after the warning.</summary>
    private void StartErase()
    {
        if (_paths.Count == 0 || !EraseWarnings.MayStartErase())
        {
            return;
        }

        // The task is queued before the warning, so a refusal must clear the queue again or the
        // task would stay queued.
        FilesQueue.Queue(_paths);
        if (!EraseWarnings.Show())
        {
            TasksToExecute.Clear();
            return;
        }

        bool onSsd;
        using (new WaitCursor())
        {
            // This reads _paths, so it must run before the list is cleared.
            onSsd = EraseJobInfo.ArePathsOnSsd(_paths);
        }

        // Clearing is safe here because FilesQueue took its own copy of the paths.
        _paths.Clear();
        UpdateState();
        MainWindow.Instance?.StartEraseOperation(new EraseOperationRequest(MethodPicker.SelectedMethod, onSsd));
    }
}
