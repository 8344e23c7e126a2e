using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using MelsaRa.Shared.Lib.Install;
using R = MelsaRa.Shared.Lib.Products.Properties.Resources;

namespace MelsaRa.Shared.Lib.Products.Controls.AppUpdate;

/// <summary>The update part of the status bar: the state sentence and "install now" while a version waits.</summary>
public class AppUpdateStatusControl : ContentControl
{
    private AppUpdateViewModel? _viewModel;

    public AppUpdateStatusControl()
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(AppUpdateViewModel.StatusText)));

        var install = new Button { Content = R.AppUpdate_InstallNow, Padding = new Thickness(8, 1, 8, 1) };
        install.SetBinding(VisibilityProperty, new Binding(nameof(AppUpdateViewModel.CanInstall)) { Converter = new BooleanToVisibilityConverter() });
        install.Click += (_, _) => _viewModel?.Install();

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(text);
        panel.Children.Add(install);
        Content = panel;
        Visibility = Visibility.Collapsed;
    }

    /// <summary>The state shown; null hides the control.</summary>
    public AppUpdateViewModel? ViewModel
    {
        get => _viewModel;
        set
        {
            _viewModel = value;
            DataContext = value;
            Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}

/// <summary>
/// The program's status bar: its own text on the left, the update state (<see cref="UpdateStatus"/>)
/// on the right once an <see cref="Updater"/> is attached.
/// </summary>
public class AppUpdateStatusBar : UserControl
{
    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private AppUpdater? _updater;

    public AppUpdateStatusBar()
    {
        var bar = new StatusBar();
        bar.Items.Add(new StatusBarItem { Content = _text });
        var right = new StatusBarItem { Content = UpdateStatus, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(right, Dock.Right);
        bar.Items.Insert(0, right);
        Content = bar;
    }

    /// <summary>The program's text (name, version, hosts).</summary>
    public string Text
    {
        get => _text.Text;
        set => _text.Text = value;
    }

    /// <summary>The program's name in the update questions.</summary>
    public Func<string>? ProductName { get; set; }

    /// <summary>Whether the program may end for the install now (no operation running).</summary>
    public Func<bool>? CanInstallNow { get; set; }

    /// <summary>Raised when the install started: the program must end.</summary>
    public event EventHandler? ExitRequested;

    /// <summary>The update part.</summary>
    public AppUpdateStatusControl UpdateStatus { get; } = new();

    /// <summary>The program's updater; attaching it shows its state.</summary>
    public AppUpdater? Updater
    {
        get => _updater;
        set
        {
            if (UpdateStatus.ViewModel is { } old)
            {
                old.ExitRequested -= OnExitRequested;
            }

            _updater = value;
            if (value is null)
            {
                UpdateStatus.ViewModel = null;
                return;
            }

            var viewModel = new AppUpdateViewModel(value, () => ProductName?.Invoke() ?? string.Empty, () => CanInstallNow?.Invoke() ?? true);
            viewModel.ExitRequested += OnExitRequested;
            UpdateStatus.ViewModel = viewModel;
        }
    }

    /// <summary>Shows the current state again (for example when the program's busy state changed).</summary>
    public void Refresh() => UpdateStatus.ViewModel?.Refresh();

    private void OnExitRequested(object? sender, EventArgs e) => ExitRequested?.Invoke(this, e);
}
