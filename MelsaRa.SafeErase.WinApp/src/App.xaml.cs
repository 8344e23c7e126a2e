using System.Windows;
using System.Windows.Threading;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.SafeErase.WinApp;

/// <summary>
/// The start: reads the command line and the settings, starts the log and opens the main window
/// on the start page (or on the free-space page with the volumes given).
/// </summary>
public partial class App : Application
{
    /// <summary>Started from the program's own boot medium to erase a whole computer.</summary>
    public const string FortressSwitch = "/FORTRESS";

    /// <summary>In Fortress mode: the network share the logs of each run are copied to.</summary>
    public const string LogShareSwitch = "/LOGSHARE:";

    /// <summary>Opens the free-space erase with these volumes ticked ("C:;D:"); the program closes after that run when the setting asks so.</summary>
    public const string FreeSpaceSwitch = "/FREESPACE:";

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        StartArguments arguments = StartArguments.Parse(e.Args);
        SharedConfig.IsFortressMode = arguments.FortressMode;
        SharedConfig.IsValnoLio = !arguments.FortressMode && SharedConfig.IsRecoveryEnvironment;

        UserSettings settings = SharedConfig.UserSettings;
        if (settings.LogEnabled)
        {
            Internals.Log = new Log();
            Internals.Log.Initialize(Path.Combine(SharedGlobals.SettingsFolder, "SafeErase.log"), SharedGlobals.ApplicationName, settings.LogLevel);
        }

        Internals.Log?.Info($"{SharedGlobals.ApplicationName} {Constants.AssemblyFileVersion} started (Fortress mode {SharedConfig.IsFortressMode}, ValnoLio {SharedConfig.IsValnoLio}, edition {SharedGlobals.BaseApplicationEdition})");
        if (!string.IsNullOrEmpty(settings.Language))
        {
            UICulture.SetCurrentCulture(Shared.Lib.Base.Settings.SettingsBase.ConvertLangCodeToCulture(settings.Language));
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;

        var window = new MainWindow
        {
            LogShareFolder = arguments.LogShare ?? string.Empty,
            CloseWhenFinished = arguments.FreeSpaceVolumes is not null,
        };
        MainWindow = window;
        window.Show();
        if (arguments.FreeSpaceVolumes is { } volumes)
        {
            window.NavigateTo(NavTarget.FreeSpace, new FreeSpacePreselection(volumes));
        }
        else
        {
            window.NavigateTo(NavTarget.Start);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        CommonUtilities.LogException(e.Exception);
        MessageBoxEx.Show(e.Exception.Message, SharedGlobals.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error, false);
        e.Handled = true;
    }
}

/// <summary>The command line of the program (see the switches of <see cref="App"/>); unknown arguments are ignored.</summary>
public sealed record StartArguments(bool FortressMode, string? LogShare, IReadOnlyList<string>? FreeSpaceVolumes)
{
    public static StartArguments Parse(IEnumerable<string> args)
    {
        bool fortress = false;
        string? share = null;
        List<string>? volumes = null;
        foreach (string arg in args)
        {
            string value = string.Empty;
            if (arg.Equals(App.FortressSwitch, StringComparison.OrdinalIgnoreCase))
            {
                fortress = true;
            }
            else if (AppStart.GetArgument(arg, App.LogShareSwitch, ref value))
            {
                share = value.Trim().Trim('"');
            }
            else if (AppStart.GetArgument(arg, App.FreeSpaceSwitch, ref value))
            {
                volumes = [.. value.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(CommandLineArgs.NormalizeVolume).Where(volume => volume.Length > 0)];
            }
        }

        return new StartArguments(fortress, string.IsNullOrEmpty(share) ? null : share, volumes);
    }
}
