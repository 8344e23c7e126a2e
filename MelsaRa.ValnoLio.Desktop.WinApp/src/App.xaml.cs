using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using MelsaRa.ValnoLio.Desktop.Demo;
using MelsaRa.ValnoLio.Desktop.Registry;
using MelsaRa.Shared.Lib.UI.Dialogs;
using static System.AppContext;

namespace MelsaRa.ValnoLio.Desktop.WinApp;

/// <summary>
/// The desktop shell (VALNOLIO-CORE-OODESKTOP-227): the taskbar and LaunchPad as managed WPF.
/// Under Windows PE there is no explorer, so the taskbar also carries the session, the keyboard
/// hook and the wallpaper. Started with demonstration arguments, the same desktop runs inside
/// the demonstration window instead.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Runs the demonstration inside a window when demonstration arguments are given; otherwise
    /// starts the normal taskbar and LaunchPad.
    /// </summary>
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        //--- Demo seam (VALNOLIO-CORE-OODESKTOP-227) ---
        DemoSetup? demo;
        // Demonstration arguments that cannot be set up end the program with exit code 1 after
        // telling the user; other exception types are not caught here.
        try
        {
            demo = DemoSetup.FromArguments(e.Args, BaseDirectory);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            MessageBoxEx.Show(DemoText.Format("Demo.CannotStart", ex.Message), DemoText.Text("Demo.Title"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        if (demo is not null)
        {
            // Set before any program starts, so programs launched from the demonstration inherit
            // the run folder through the environment.
            Environment.SetEnvironmentVariable("OOBC_DEMO", demo.RunFolder);
            MainWindow = new DemoWindow(demo);
            MainWindow.Show();
            return;
        }

        //--- Desktop language ---
        CultureInfo? medium = ProductSettings.MediumCulture(new LocalMachineValues());
        // Without a medium culture, the process keeps its default UI culture.
        if (medium is not null)
        {
            // All three are set: Loc for the desktop's own text, the default for threads created
            // later, and the current thread, which already exists.
            Loc.Culture = medium;
            CultureInfo.DefaultThreadCurrentUICulture = medium;
            Thread.CurrentThread.CurrentUICulture = medium;
        }

        //--- Taskbar + LaunchPad: on Windows PE there is no explorer, so the bar provides the   ---
        //--- session, the keyboard hook and the wallpaper itself. On Windows they belong to the ---
        //--- shell already running.                                                            ---
        bool winPe = DesktopEnvironment.IsWinPE();
        // The three duties are switched on together and only under Windows PE. On Windows the
        // wallpaper stays null, so the running shell keeps its own.
        TaskbarWindow taskbar = new(new TaskbarOptions
        {
            ManageSession = winPe,
            KeyboardHook = winPe,
            Wallpaper = winPe ? @"X:\Windows\wallpaper.bmp" : null,
        });
        MainWindow = taskbar;
        taskbar.Show();
        new LaunchPadWindow(taskbar).Show();
    }
}
