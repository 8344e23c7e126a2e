using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.SafeErase.WinApp.UI.Privacy;

/// <summary>
/// The page for erasing browser and Windows traces by choice: the cleanup tasks of each section
/// with check boxes; the ticked tasks of the section on screen are erased.
/// </summary>
public partial class PrivacyView : UserControl, INavigationPage
{
    private readonly WizardStepButtons _buttons = new()
    {
        PreviousVisible = true,
        PreviousCancel = true,
        NextVisible = true,
    };

    private PrivacySelection? _browser;
    private PrivacySelection? _windows;

    public PrivacyView()
    {
        InitializeComponent();
        Footer.NextText = Strings.Privacy_Action;
        Footer.MovePreviousCallback = () => MainWindow.Instance?.NavigateTo(NavTarget.Start);
        Footer.MoveNextCallback = StartErase;
        Sections.SelectionChanged += (_, _) => UpdateState();
        UpdateState();
    }

    public int HelpTopicId => 200;

    private PrivacySelection? Current => Sections.SelectedIndex == (int)PrivacySection.WindowsData ? _windows : _browser;

    /// <summary>Opens on the section navigated with (<see cref="PrivacySection"/>), or ticks the tasks of a <see cref="PrivacyPreselection"/>.</summary>
    public async void OnNavigatedTo(object? parameter)
    {
        if (parameter is PrivacySection section)
        {
            Sections.SelectedIndex = (int)section;
        }

        if (_browser is null || _windows is null)
        {
            await MainWindow.WaitForBackgroundInitializationAsync();
            await TaskInstances.EnsureWindowsAndInternetTasksAsync();
            _browser ??= new PrivacySelection(PrivacySection.BrowserData);
            _windows ??= new PrivacySelection(PrivacySection.WindowsData);
        }

        if (parameter is PrivacyPreselection preselection)
        {
            _browser.Apply(preselection);
            _windows.Apply(preselection);
            Sections.SelectedIndex = (int)(_browser.Tasks.Any(_browser.IsChecked) ? PrivacySection.BrowserData : PrivacySection.WindowsData);
        }

        Show(BrowserList, _browser);
        Show(WindowsList, _windows);
        UpdateState();
    }

    public bool CanNavigateAway() => true;

    /// <summary>A check box for each task of the section.</summary>
    private void Show(Panel list, PrivacySelection selection)
    {
        list.Children.Clear();
        foreach (BaseTask task in selection.Tasks)
        {
            var box = new CheckBox { Content = task.Name, IsChecked = selection.IsChecked(task), Margin = new Thickness(0, 0, 0, 6) };
            box.Click += (_, _) =>
            {
                selection.SetChecked(task, box.IsChecked == true);
                UpdateState();
            };
            list.Children.Add(box);
        }

        if (selection.Tasks.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = Strings.Privacy_NoneFound, TextWrapping = TextWrapping.Wrap });
        }
    }

    private void UpdateState()
    {
        _buttons.NextEnabled = Current is { } selection && selection.Tasks.Any(selection.IsChecked);
        Footer.UpdateWizardButtons(_buttons);
    }

    /// <summary>Queues the ticked tasks of the section on screen and starts them after the browsers are closed and the warning.</summary>
    private async void StartErase()
    {
        if (Current is not { } selection || !EraseWarnings.MayStartErase())
        {
            return;
        }

        List<BaseTask> tasks = selection.Queue();
        if (tasks.Count == 0)
        {
            return;
        }

        if (!await CloseRunningProgramsAsync(tasks) || !EraseWarnings.Show())
        {
            TasksToExecute.Clear();
            return;
        }

        MainWindow.Instance?.StartEraseOperation(new EraseOperationRequest(SharedConfig.UserSettings.StdMethod, await EraseJobInfo.AreTraceFoldersOnSsdAsync()));
    }

    /// <summary>
    /// A browser keeps its files open while it runs, so its traces cannot be erased. Asks the user
    /// to let the running browsers be closed, and closes them; false when the user declines.
    /// </summary>
    public static async Task<bool> CloseRunningProgramsAsync(IEnumerable<BaseTask> tasks)
    {
        List<Process> running = [.. PrivacySelection.BrowserProcessesOf(tasks).SelectMany(Process.GetProcessesByName)];
        if (running.Count == 0)
        {
            return true;
        }

        string names = string.Join(", ", running.Select(process => process.ProcessName).Distinct(StringComparer.OrdinalIgnoreCase));
        if (MessageBoxEx.Show(string.Format(Strings.Privacy_CloseBrowsers, names),
                SharedGlobals.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question, false) != MessageBoxResult.Yes)
        {
            return false;
        }

        await Task.Run(() =>
        {
            foreach (Process process in running)
            {
                try
                {
                    if (!process.HasExited && !(process.CloseMainWindow() && process.WaitForExit(10_000)))
                    {
                        process.Kill(true);
                        process.WaitForExit(5_000);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    CommonUtilities.LogException(ex);
                }
                finally
                {
                    process.Dispose();
                }
            }
        });
        return true;
    }
}
