using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.ValnoLio.Desktop.Demo;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.ValnoLio.Desktop.WinApp;

/// <summary>
/// The desktop inside a window (VALNOLIO-CORE-OODESKTOP-227): the same taskbar and LaunchPad an
/// install produces, watching a screen area of this window.
/// </summary>
internal partial class DemoWindow : Window
{
    private readonly DemoSetup _setup;
    private readonly DemoPrograms _programs = new();
    private TaskbarWindow? _taskbar;
    private LaunchPadWindow? _launchPad;
    /// <summary>
    /// True while FillTargets refills the list, so the SelectionChanged events it raises do not
    /// write back a target.
    /// </summary>
    private bool _filling;

    public DemoWindow(DemoSetup setup)
    {
        _setup = setup;
        InitializeComponent();

        Title = DemoText.Text("Demo.Title");
        BadgeText.Text = DemoText.Text("Demo.Badge");
        HintText.Text = DemoText.Text("Demo.Hint");
        TargetLabel.Text = DemoText.Text("Demo.Target");
        ResetButton.Content = DemoText.Text("Demo.Reset");
        // Reset needs pristine data to restore from, so without it the button stays disabled.
        ResetButton.IsEnabled = setup.PristineData is not null;

        FillTargets();
        Loaded += (_, _) => StartDesktop();
        LocationChanged += (_, _) => Relayout();
        SizeChanged += (_, _) => Relayout();
        Closing += OnClosing;
    }

    /// <summary>
    /// The demonstration's taskbar: the <b>same</b> <see cref="TaskbarWindow"/> an installed
    /// desktop runs. What differs is contained in the options: it watches this window's screen
    /// area, the demonstration's shortcut folders and file-backed registry, and only the
    /// programs it started itself.
    /// </summary>
    internal TaskbarOptions DesktopOptions() => new()
    {
        // The session belongs to the desktop that started it; the window never takes it down.
        ManageSession = false,
        KeyboardHook = false,
        Area = ScreenRect, LaunchPadBehindAll = false,
        StartMenuRoot = _setup.StartMenu,
        ProductShortcutsRoot = _setup.ProductShortcuts,
        AboutProgram = Path.Combine(_setup.ToolFolder, "OOAbout.exe"),
        Registry = new FileRegistryValues(_setup.RegistryFile),
        // Only our own programs: other windows stay away from the demonstration.
        Windows = () => _programs.Filter(Windows.TaskWindows.Enumerate()),
        Start = StartProgram,
        // Programs come only from the destination installation: absence is said, not silently
        // swapped for the computer's own.
        Refuse = start => _setup.IsDemoProgram(start.FileName) ? null : DemoText.Text("Demo.NotAvailable"),
        Confirm = (_, _, cancel) => Ask(DemoText.Text("Demo.EndQuestion"), DemoText.Text("Demo.End"), cancel),
        RunPower = _ => true,
        Exit = _ => Close(),
    };

    internal TaskbarWindow? Taskbar => _taskbar;

    private void StartDesktop()
    {
        // Not topmost, so the demonstration's taskbar stays within the window's z-order instead of
        // covering other applications.
        _taskbar = new TaskbarWindow(DesktopOptions()) { Owner = this, Topmost = false };
        _taskbar.Show();
        _launchPad = new LaunchPadWindow(_taskbar) { Owner = this };
        _launchPad.Show();
        Relayout();
    }

    private Process? StartProgram(ProcessStartInfo start)
    {
        Process? process = Process.Start(start);
        if (process is not null)
        {
            // Recording the Id is what lets the Windows filter show this program; a start that
            // returns no process is not recorded.
            _programs.Add(process.Id);
        }

        return process;
    }

    /// <summary>
    /// The screen area the taskbar watches: the screen position of the area transformed from
    /// device coordinates, or the window bounds while it is not yet shown.
    /// </summary>
    private Rect ScreenRect()
    {
        PresentationSource? source = PresentationSource.FromVisual(ScreenArea);
        // Until the window is shown there is no composition target, so the area falls back to the
        // window bounds.
        if (source?.CompositionTarget is null)
        {
            return new Rect(Left, Top, Width, Height);
        }

        // PointToScreen gives device pixels, while the options work in device-independent units.
        // At 150% scaling, a device x of 1500 becomes 1000.
        Point origin = source.CompositionTarget.TransformFromDevice.Transform(
            ScreenArea.PointToScreen(new Point(0, 0)));
        return new Rect(origin, new Size(ScreenArea.ActualWidth, ScreenArea.ActualHeight));
    }

    private void Relayout()
    {
        // The lay-out is not recomputed against a minimized window; restoring it raises
        // SizeChanged again.
        if (WindowState == WindowState.Minimized)
        {
            return;
        }

        // The taskbar reads ScreenRect on every lay-out; the LaunchPad arranges its shortcuts.
        _taskbar?.Relayout();
        _launchPad?.Arrange();
    }

    // Lists the installations and selects the current target.
    private void FillTargets()
    {
        _filling = true;
        try
        {
            IReadOnlyList<DemoInstallation> installations = _setup.Installations();
            TargetCombo.ItemsSource = installations;
            // Trailing backslashes are trimmed on both sides, so "C:\Windows\" matches
            // "C:\Windows". With no match nothing is selected and the target stays as it was.
            string? target = _setup.Target?.TrimEnd('\\');
            TargetCombo.SelectedItem = installations.FirstOrDefault(installation =>
                string.Equals(installation.WindowsDirectory.TrimEnd('\\'), target, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _filling = false;
        }
    }

    private void Target_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filling || TargetCombo.SelectedItem is not DemoInstallation installation)
        {
            return;
        }

        _setup.Target = installation.WindowsDirectory;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (!Ask(DemoText.Text("Demo.ResetQuestion"), DemoText.Text("Demo.ResetButton"), Loc.Text("Cancel")))
        {
            return;
        }

        EndPrograms();
        try
        {
            _setup.Reset();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MessageBoxEx.Show(DemoText.Format("Demo.ResetFailed", ex.Message), Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Refilled after the reset whether or not it failed, because a reset may change the
        // installations that are listed.
        FillTargets();
    }

    // A program we started must end before its files are restored.
    private void EndPrograms()
    {
        // The Ids are taken before CloseAll, so the started programs can still be waited for
        // afterwards.
        IReadOnlyCollection<int> started = _programs.Ids;
        _programs.CloseAll();
        foreach (int id in started)
        {
            try
            {
                using Process process = Process.GetProcessById(id);
                // Each program gets up to 3 seconds, so with five programs the wait can reach 15
                // seconds. A process that has already gone throws and is skipped.
                process.WaitForExit(3000);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _programs.CloseAll();
        _launchPad?.Close();
        // The taskbar belongs to the demonstration and goes with it.
        _taskbar?.CloseForGood();
    }

    /// <summary>
    /// Returns true only for the confirm button, which reports Yes. Enter and Escape both land on
    /// the cancel button.
    /// </summary>
    private static bool Ask(string question, string confirm, string cancel) => MessageBoxEx.Show(question, DemoText.Text("Demo.Title"),
            new MessageBoxEx.MessageBoxButtonOverride
            {
                Button2 = confirm,
                Button3 = cancel,
                DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
                CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
            },
            MessageBoxImage.Question).Result == MessageBoxResult.Yes;
}
