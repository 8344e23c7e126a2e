using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI;
using MelsaRa.SafeErase.WinApp.UI.Controls;
using MelsaRa.SafeErase.WinApp.UI.Drives;
using MelsaRa.SafeErase.WinApp.UI.Files;
using MelsaRa.SafeErase.WinApp.UI.Fortress;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.SafeErase.WinApp.UI.Privacy;
using MelsaRa.SafeErase.WinApp.UI.Start;
using MelsaRa.SafeErase.WinApp.UI.Tools;
using MelsaRa.Shared.Lib.Base.Help;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Settings;

namespace MelsaRa.SafeErase.WinApp;

/// <summary>
/// The program's window: a navigation rail on the left and the page on the right. Pages are
/// made on their first visit and kept; an erase run gets a page of its own, which stays until the
/// user leaves its result.
/// </summary>
public partial class MainWindow : Window, IEraseOperationHost
{
    private static Task _backgroundInitialization = Task.CompletedTask;

    private readonly Dictionary<NavTarget, FrameworkElement> _pages = [];
    private EraseOperationView? _operation;
    private NavTarget _current = NavTarget.Start;
    private bool _selecting;
    private bool _closing;

    public MainWindow()
    {
        InitializeComponent();
        Instance = this;
        Title = SharedConfig.IsFortressMode ? string.Format(Strings.Window_FortressTitle, SharedGlobals.ApplicationName) : SharedGlobals.ApplicationName;
        SettingsButton.Content = Strings.Nav_Settings;
        HelpButton.Content = Strings.Nav_Help;
        AppTheme.Apply(this);

        AddNavigation(NavTarget.Start, Strings.Nav_Start, UiIcons.NavHome);
        AddNavigation(NavTarget.FilesFolders, Strings.Nav_FilesFolders, UiIcons.NavSecureDelete);
        AddNavigation(NavTarget.FreeSpace, Strings.Nav_FreeSpace, UiIcons.TileFreeSpace);
        AddNavigation(NavTarget.Drives, Strings.Nav_Drives, UiIcons.NavEraseEntirePC);
        // Browser and Windows traces are locked in Fortress mode and ValnoLio, as on the start page.
        if (!SharedConfig.IsFortressMode && !SharedConfig.IsValnoLio)
        {
            AddNavigation(NavTarget.Privacy, Strings.Nav_Privacy, UiIcons.NavPrivacy);
        }

        if (ToolsView.HasTools)
        {
            AddNavigation(NavTarget.Tools, Strings.Nav_Tools, UiIcons.NavTools);
        }

        // The trace groups look for installed browsers and folders; they are built while the
        // start page shows, and the erase actions wait for them.
        _backgroundInitialization = TaskInstances.EnsureWindowsAndInternetTasksAsync();
        SourceInitialized += (_, _) =>
        {
            if (!SharedConfig.IsFortressMode && !string.IsNullOrEmpty(SharedConfig.UserSettings.WindowPosition))
            {
                this.SetPlacement(SharedConfig.UserSettings.WindowPosition, false);
            }
        };
    }

    /// <summary>The program's window once it is made.</summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>The page on screen has choices that are not carried out yet; closing asks first.</summary>
    public bool IsDirty { get; set; }

    /// <summary>The program was started for one run (see <see cref="App"/>) and closes after it when the setting asks so.</summary>
    public bool CloseWhenFinished { get; set; }

    public string? LeaveResultText => null;

    /// <summary>The network share the logs of a Fortress-mode run are copied to; empty for none.</summary>
    public string LogShareFolder { get; set; } = string.Empty;

    /// <summary>Waits for the trace groups that the window started to build.</summary>
    public static Task WaitForBackgroundInitializationAsync() => _backgroundInitialization;

    /// <summary>
    /// Shows a page. The page on screen is asked first whether it may be left, unless the
    /// navigation resets the session (the wizard was cancelled): then the wizard pages are made
    /// anew on their next visit. Pages that this program does not hold are not shown.
    /// </summary>
    public void NavigateTo(NavTarget target, object? parameter = null, bool resetSession = false)
    {
        if (_operation is { IsRunning: true })
        {
            return;
        }

        if (!resetSession && PageHost.Content is INavigationPage current && PageHost.Content != _operation
            && target != _current && !current.CanNavigateAway())
        {
            SelectNavigation(_current);
            return;
        }

        if (resetSession)
        {
            IsDirty = false;
            _pages.Remove(NavTarget.Drives);
            _pages.Remove(NavTarget.FreeSpace);
        }

        if (GetPage(target) is not { } page)
        {
            Shared.Lib.Base.Logging.Internals.Log?.Info($"Navigation to {target}: this program has no such page");
            SelectNavigation(_current);
            return;
        }

        _operation = null;
        _current = target;
        PageHost.Content = page;
        PageHost.Title = TitleOf(target);
        SelectNavigation(target);
        (page as INavigationPage)?.OnNavigatedTo(parameter);
    }

    /// <summary>Runs the queued tasks (<see cref="TasksToExecute"/>) on the erase page.</summary>
    public void StartEraseOperation(EraseOperationRequest request)
    {
        // The locks of the drive and free-space erase hold at the start too, whatever page queued them.
        FeatureLock locked = EraseLocks.GetLockOf(TasksToExecute.MarkedForExecution);
        if (locked != FeatureLock.None)
        {
            Shared.Lib.Base.Logging.Internals.Log?.Info($"Erase start refused: {locked}");
            TasksToExecute.Clear();
            Shared.Lib.UI.Dialogs.MessageBoxEx.Show(EraseLocks.Describe(locked), SharedGlobals.ApplicationName,
                MessageBoxButton.OK, MessageBoxImage.Information, false);
            return;
        }

        if (SharedConfig.IsFortressMode && request.Logs is null)
        {
            request = request with { Logs = FortressLogs.Prepare(Path.GetTempPath(), false, LogShareFolder, DateTime.Now) };
        }

        var view = new EraseOperationView(request, this);
        view.CloseRequested += (_, _) =>
        {
            _operation = null;
            NavigateTo(NavTarget.Start, resetSession: true);
        };
        view.Finished += (_, _) => Navigation.IsEnabled = true;
        _operation = view;
        IsDirty = false;
        Navigation.IsEnabled = false;
        PageHost.Content = view;
        PageHost.Title = view.PageTitle;
        Navigation.SelectedItem = null;
        view.OnNavigatedTo(null);
    }

    /// <summary>Opens the settings on the page of the given section ("ssd", "freespace", "recommendation").</summary>
    public void OpenSettingsDialog(string section)
    {
        UserSettings settings = SharedConfig.UserSettings;
        var saved = (settings.StdMethod, settings.SolidErase, settings.EraseFreeSpace, settings.EraseClusterTips, settings.EraseMFT,
            settings.RecommendationIntervalDays, settings.AutomaticClose);
        SettingsModel model = CreateSettings(settings);
        model.InitialPageKey = section;
        if (SettingsDialog.Show(model, this))
        {
            settings.Save(false);
        }
        else
        {
            (settings.StdMethod, settings.SolidErase, settings.EraseFreeSpace, settings.EraseClusterTips, settings.EraseMFT,
                settings.RecommendationIntervalDays, settings.AutomaticClose) = saved;
        }

        // The page reads its options and locks again.
        if (PageHost.Content is INavigationPage page && PageHost.Content != _operation)
        {
            page.OnNavigatedTo(null);
        }
    }

    public void ShowOnlineHelp(int helpTopicId) => BaseHelp.ShowOnlineHelp(helpTopicId);

    public void RunInBackground() => WindowState = WindowState.Minimized;

    public void CloseApplication()
    {
        _closing = true;
        Application.Current.Shutdown();
    }

    /// <summary>The settings the pages link to: methods and SSDs, free space, reminder.</summary>
    internal static SettingsModel CreateSettings(UserSettings settings)
    {
        var model = new SettingsModel { Title = SharedGlobals.ApplicationName };

        var methods = new SettingsPage("ssd", Strings.Settings_Methods, "\uE74D");
        var method = new SettingsChoice
        {
            Key = "method",
            Title = Strings.Settings_StandardMethod,
            Getter = () => settings.StdMethod,
            Setter = value => settings.StdMethod = value is EraseMethod chosen ? chosen : EraseMethodInfo.Default,
        };
        foreach (EraseMethod choice in EraseMethodPicker.Methods)
        {
            method.Add(choice, new Constants.TMethod(choice).Name);
        }

        methods.AddGroup(method, new SettingsToggle
        {
            Key = "ssd.solid",
            Title = Strings.Method_SolidErase,
            Description = Strings.Drives_Options_Ssd,
            Getter = () => settings.SolidErase,
            Setter = value => settings.SolidErase = value,
        });
        model.Pages.Add(methods);

        var freeSpace = new SettingsPage("freespace", Strings.Nav_FreeSpace, "\uEDA2");
        freeSpace.AddGroup(
            new SettingsToggle { Key = "freespace.free", Title = Strings.Settings_EraseFreeSpace, Getter = () => settings.EraseFreeSpace, Setter = value => settings.EraseFreeSpace = value },
            new SettingsToggle { Key = "freespace.tips", Title = Strings.Settings_EraseClusterTips, Getter = () => settings.EraseClusterTips, Setter = value => settings.EraseClusterTips = value },
            new SettingsToggle { Key = "freespace.mft", Title = Strings.Settings_EraseMft, Getter = () => settings.EraseMFT, Setter = value => settings.EraseMFT = value });
        model.Pages.Add(freeSpace);

        var reminder = new SettingsPage("recommendation", Strings.Status_Action_ChangeInterval, "\uE823");
        var interval = new SettingsChoice
        {
            Key = "recommendation.interval",
            Title = Strings.Status_Action_ChangeInterval,
            Getter = () => settings.RecommendationIntervalDays,
            Setter = value => settings.RecommendationIntervalDays = value is int days ? days : 30,
            FallbackValue = 30,
        };
        interval.Add(0, Strings.Settings_Never);
        foreach (int days in new[] { 7, 14, 30, 60, 90 })
        {
            interval.Add(days, string.Format(Strings.Settings_Days, days));
        }

        reminder.AddGroup(interval, new SettingsToggle
        {
            Key = "automatic.close",
            Title = Strings.Settings_AutomaticClose,
            Getter = () => settings.AutomaticClose,
            Setter = value => settings.AutomaticClose = value,
        });
        model.Pages.Add(reminder);
        return model;
    }

    private FrameworkElement? GetPage(NavTarget target)
    {
        if (_pages.TryGetValue(target, out FrameworkElement? page))
        {
            return page;
        }

        page = target switch
        {
            NavTarget.Start => new StartView(),
            NavTarget.FilesFolders => new FilesFoldersView(),
            NavTarget.FreeSpace => new DrivesView { IsFreeSpaceMode = true },
            NavTarget.Drives => new DrivesView(),
            NavTarget.Privacy => new PrivacyView(),
            NavTarget.Tools => new ToolsView(),
            _ => null,
        };
        if (page is not null)
        {
            _pages[target] = page;
        }

        return page;
    }

    private static string TitleOf(NavTarget target) => target switch
    {
        NavTarget.FilesFolders => Strings.PageTitle_FilesFolders,
        NavTarget.FreeSpace => Strings.PageTitle_FreeSpace,
        NavTarget.Drives => Strings.PageTitle_Drives,
        NavTarget.Privacy => Strings.PageTitle_Privacy,
        NavTarget.Tools => Strings.Nav_Tools,
        _ => SharedGlobals.ApplicationName,
    };

    private void AddNavigation(NavTarget target, string text, string icon)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 6) };
        if (LoadIcon(icon) is { } image)
        {
            content.Children.Add(new Image { Source = image, Width = 24, Height = 24, Margin = new Thickness(0, 0, 10, 0) });
        }

        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        Navigation.Items.Add(new ListBoxItem { Content = content, Tag = target });
    }

    /// <summary>A navigation icon; the entry goes without one when the image cannot be loaded.</summary>
    private static ImageSource? LoadIcon(string uri)
    {
        try
        {
            return UiIcons.Get(uri);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException)
        {
            CommonUtilities.LogException(ex);
            return null;
        }
    }

    private void SelectNavigation(NavTarget target)
    {
        _selecting = true;
        Navigation.SelectedItem = Navigation.Items.OfType<ListBoxItem>().FirstOrDefault(item => (NavTarget)item.Tag == target);
        _selecting = false;
    }

    private void Navigation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_selecting && Navigation.SelectedItem is ListBoxItem { Tag: NavTarget target })
        {
            NavigateTo(target);
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettingsDialog(string.Empty);

    private void Help_Click(object sender, RoutedEventArgs e) =>
        ShowOnlineHelp((PageHost.Content as INavigationPage)?.HelpTopicId ?? 0);

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            Help_Click(sender, e);
            e.Handled = true;
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closing)
        {
            SavePlacement();
            return;
        }

        // A running erasure is only left through its own stop question; a page with choices not
        // carried out asks whether to discard them.
        if (Controller.IsBusy && _operation is { } operation && !operation.Stop()
            || IsDirty && PageHost.Content is INavigationPage page && !page.CanNavigateAway())
        {
            e.Cancel = true;
            return;
        }

        SavePlacement();
    }

    private void SavePlacement()
    {
        if (SharedConfig.IsFortressMode || new WindowInteropHelper(this).Handle == IntPtr.Zero)
        {
            return;
        }

        SharedConfig.UserSettings.WindowPosition = this.GetPlacement();
        SharedConfig.UserSettings.Save(false);
    }
}
