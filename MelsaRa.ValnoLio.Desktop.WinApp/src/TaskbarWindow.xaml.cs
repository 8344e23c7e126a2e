using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaRa.ValnoLio.Desktop.Keyboard;
using MelsaRa.ValnoLio.Desktop.Launching;
using MelsaRa.ValnoLio.Desktop.Registry;
using MelsaRa.ValnoLio.Desktop.StartMenu;
using MelsaRa.ValnoLio.Desktop.Windows;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.ValnoLio.Desktop.WinApp;

/// <summary>
/// The taskbar: a tab for every window of <see cref="TaskbarOptions.Windows"/>, the clock, the
/// Start menu and the power menu. Everything it starts goes through <see cref="Launch(ProcessStartInfo)"/>.
/// It closes only through <see cref="CloseForGood"/>.
/// </summary>
public partial class TaskbarWindow : Window
{
    private readonly TaskbarOptions _options;
    private readonly ObservableCollection<TaskTab> _tabs = [];
    private readonly DispatcherTimer _timer;
    private KeyboardHook? _hook;
    private ContextMenu? _startMenu;
    private bool _closingForGood;

    public TaskbarWindow(TaskbarOptions options)
    {
        _options = options;
        InitializeComponent();

        Title = Loc.Text("App.Title");
        StartButton.Content = Loc.Text("Start");
        PowerButton.Content = Loc.Text("Power");
        StartButton.Visibility = PowerButton.Visibility = options.ShowMenus ? Visibility.Visible : Visibility.Collapsed;
        TabStrip.ItemsSource = _tabs;

        _timer = new DispatcherTimer(options.RefreshInterval, DispatcherPriority.Background, (_, _) => Refresh(), Dispatcher);
        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        Closing += OnClosing;
        Closed += OnClosed;
    }

    internal TaskbarOptions Options => _options;

    /// <summary>The registry copy of the options; without one, no value is found.</summary>
    internal IRegistryValues RegistryValues => _options.Registry ?? NoValues.Instance;

    /// <summary>Places the bar at the bottom of the area and gives the session the area above it.</summary>
    public void Relayout()
    {
        Rect area = FreeArea();
        if (_options.Dock)
        {
            Left = area.Left;
            Width = area.Width;
            Top = area.Bottom - Height;
        }

        if (_options.ManageSession)
        {
            _ = DesktopEnvironment.SetWorkArea(ToDevice(WindowArea()));
        }
    }

    /// <summary>The area above a docked bar, where the windows and the LaunchPad sit.</summary>
    internal Rect WindowArea()
    {
        Rect area = FreeArea();
        return _options.Dock ? new Rect(area.Left, area.Top, area.Width, Math.Max(0, area.Height - Height)) : area;
    }

    /// <summary>The only way the bar closes; a plain close (Alt+F4) is refused.</summary>
    public void CloseForGood()
    {
        _closingForGood = true;
        Close();
    }

    /// <summary>Starts a file through the shell, as a Start menu entry or tile does.</summary>
    internal Process? Launch(string file) =>
        Launch(new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(file) ?? "" });

    /// <summary>
    /// Starts something through <see cref="TaskbarOptions.Start"/>, unless
    /// <see cref="TaskbarOptions.Refuse"/> names a reason; a refusal or a failed start is told.
    /// </summary>
    internal Process? Launch(ProcessStartInfo start)
    {
        if (_options.Refuse?.Invoke(start) is { } refusal)
        {
            ShowError(refusal);
            return null;
        }

        try
        {
            return _options.Start(start);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            ShowError(Loc.Format("Start.Failed", Path.GetFileName(start.FileName), ex.Message));
            return null;
        }
    }

    private Rect FreeArea() =>
        _options.Area?.Invoke() ?? new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

    private System.Drawing.Rectangle ToDevice(Rect rect)
    {
        Matrix toDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        Point topLeft = toDevice.Transform(rect.TopLeft);
        Point bottomRight = toDevice.Transform(rect.BottomRight);
        return System.Drawing.Rectangle.FromLTRB((int)topLeft.X, (int)topLeft.Y, (int)bottomRight.X, (int)bottomRight.Y);
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        nint handle = new WindowInteropHelper(this).Handle;
        // A click on the bar leaves the window in front where it is, so its tab can minimize it.
        WindowOps.MakeNonActivating(handle);
        HwndSource.FromHwnd(handle)?.AddHook(OnMessage);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_options.Wallpaper is { } wallpaper)
        {
            _ = DesktopEnvironment.SetWallpaper(wallpaper);
        }

        if (_options.KeyboardHook)
        {
            _hook = new KeyboardHook(action => Dispatcher.BeginInvoke(() => OnKey(action)));
        }

        Relayout();
        Refresh();
        _timer.Start();
    }

    private nint OnMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (ShellMessages.ReactionTo(message) == MessageReaction.RefreshClock)
        {
            ShowClock();
        }

        return 0;
    }

    private void OnKey(KeyAction action)
    {
        switch (action)
        {
            case KeyAction.ToggleStartMenu when _options.ShowMenus:
                if (_startMenu is { IsOpen: true })
                {
                    _startMenu.IsOpen = false;
                }
                else
                {
                    OpenStartMenu();
                }

                break;
            case KeyAction.OpenFileManager:
                _ = Launch(new ProcessStartInfo("explorer.exe") { UseShellExecute = true });
                break;
        }
    }

    /// <summary>
    /// One tick: the clock, and the tabs brought in line with the windows there are now. A
    /// window seen for the first time gets its geometry fixed when the bar manages the session.
    /// </summary>
    private void Refresh()
    {
        ShowClock();
        IReadOnlyList<TaskWindow> windows = _options.Windows();
        nint front = WindowOps.Foreground();

        for (int i = _tabs.Count - 1; i >= 0; i--)
        {
            if (!windows.Any(w => w.Handle == _tabs[i].Handle))
            {
                _tabs.RemoveAt(i);
            }
        }

        foreach (TaskWindow window in windows)
        {
            TaskTab? tab = _tabs.FirstOrDefault(t => t.Handle == window.Handle);
            if (tab is null)
            {
                tab = new TaskTab(window.Handle, window.Title);
                _tabs.Add(tab);
                if (_options.ManageSession)
                {
                    _ = WindowOps.Fix(window.Handle, ToDevice(FreeArea()), ToDevice(WindowArea()));
                }
            }

            tab.Title = window.Title;
            tab.IsActive = window.Handle == front;
            tab.RefreshIcon();
        }
    }

    private void ShowClock()
    {
        DateTime now = _options.Now();
        CultureInfo culture = Loc.Culture ?? CultureInfo.CurrentCulture;
        ClockText.Text = now.ToString("t", culture);
        ClockText.ToolTip = now.ToString("D", culture);
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is TaskTab tab)
        {
            WindowOps.Click(tab.Handle);
        }
    }

    private void StartButton_Click(object sender, RoutedEventArgs e) => OpenStartMenu();

    /// <summary>The Start menu, read afresh from the folder each time it opens.</summary>
    private void OpenStartMenu()
    {
        _startMenu = new ContextMenu { PlacementTarget = StartButton, Placement = PlacementMode.Top };
        foreach (StartMenuEntry entry in StartMenuTree.Load(_options.StartMenuRoot, RegistryValues))
        {
            _ = _startMenu.Items.Add(MenuItemFor(entry));
        }

        if (_startMenu.Items.Count == 0)
        {
            _ = _startMenu.Items.Add(new MenuItem { Header = Loc.Text("Menu.Empty"), IsEnabled = false });
        }

        _startMenu.IsOpen = true;
    }

    private MenuItem MenuItemFor(StartMenuEntry entry)
    {
        // A TextBlock header, so an underscore in a name is shown and not taken as access key.
        MenuItem item = new() { Header = new TextBlock { Text = entry.Name } };
        if (entry.IsFolder)
        {
            foreach (StartMenuEntry child in entry.Children)
            {
                _ = item.Items.Add(MenuItemFor(child));
            }
        }
        else
        {
            item.Click += (_, _) => Launch(entry.Path);
        }

        return item;
    }

    private void PowerButton_Click(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new() { PlacementTarget = PowerButton, Placement = PlacementMode.Top };
        _ = menu.Items.Add(PowerItem(PowerAction.Restart, "Power.Restart"));
        _ = menu.Items.Add(PowerItem(PowerAction.ShutDown, "Power.ShutDown"));
        _ = menu.Items.Add(new Separator());
        MenuItem about = new() { Header = Loc.Text("About"), IsEnabled = _options.AboutProgram is not null };
        about.Click += (_, _) => Launch(_options.AboutProgram!);
        _ = menu.Items.Add(about);
        menu.IsOpen = true;
    }

    private MenuItem PowerItem(PowerAction action, string key)
    {
        MenuItem item = new() { Header = Loc.Text(key) };
        item.Click += (_, _) => RunPower(action, key);
        return item;
    }

    /// <summary>Asks, runs the power action, and ends the shell once it was accepted.</summary>
    private void RunPower(PowerAction action, string key)
    {
        if (!Confirm(Loc.Text(key + "Question"), Loc.Text(key), Loc.Text("Cancel")))
        {
            return;
        }

        if (!_options.RunPower(action))
        {
            ShowError(Loc.Text("Power.Failed"));
            return;
        }

        if (_options.Exit is { } exit)
        {
            exit(0);
        }
        else
        {
            CloseForGood();
            Application.Current.Shutdown(0);
        }
    }

    private bool Confirm(string question, string confirm, string cancel) =>
        _options.Confirm is { } ask
            ? ask(question, confirm, cancel)
            : MessageBoxEx.Show(question, Title,
                new MessageBoxEx.MessageBoxButtonOverride
                {
                    Button2 = confirm,
                    Button3 = cancel,
                    DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
                    CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
                },
                MessageBoxImage.Question).Result == MessageBoxResult.Yes;

    private void ShowError(string message)
    {
        if (_options.ShowError is { } show)
        {
            show(message);
        }
        else
        {
            _ = MessageBoxEx.Show(message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e) => e.Cancel = !_closingForGood;

    private void OnClosed(object? sender, EventArgs e)
    {
        _timer.Stop();
        _hook?.Dispose();
        _hook = null;
    }

    private sealed class NoValues : IRegistryValues
    {
        public static readonly NoValues Instance = new();

        public string? GetString(string keyPath, string valueName) => null;

        public int? GetDword(string keyPath, string valueName) => null;
    }
}
