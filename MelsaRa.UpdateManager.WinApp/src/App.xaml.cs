using MelsaRa.UpdateManager.WinApp.Configuration;
using MelsaRa.UpdateManager.WinApp.UI.Main;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.IO;
using System.Windows;

namespace MelsaRa.UpdateManager.WinApp
{
    public partial class App
    {
        public MainWindow? wnd;
        private static Log? _log;

        private AppResourceManager AppResourceManager = new();
        private readonly SingleInstance SingleInstance = new(AppGlobals.AppSingleInstanceGuid);
        private static readonly AppUserSettings Settings = new();
        private static string _logFilename = string.Empty;

        private AppUpdater? _updater;

        private void InitLanguage()
        {
            // Without a readable settings file the hosting defaults are applied, so
            // Settings.Language always has a value before the culture is resolved.
            if (!Settings.InitSettings(AppGlobals.GetUserSettingsFilename()))
            {
                AppGlobals.Hosting.ApplyDefaults(Settings);
            }

            UICulture.SetCurrentCulture(AppGlobals.Hosting.ResolveLanguageCulture(Settings.Language), null, false);

            var replacements = new AppResourceManager.ReplacementTexts();
            replacements.AddReplacement("#APPNAME#", AppGlobals.ApplicationName);
            replacements.AddReplacement("#APPNAMEFULL#", AppGlobals.ApplicationName);
            replacements.AddReplacement("#FULLAPPNAME#", AppGlobals.ApplicationName);
            replacements.AddReplacement("#COMPANY#", AppGlobals.CompanyShortName);
            replacements.AddReplacement("#FULLCOMPANYNAME#", AppGlobals.CompanyName);
            replacements.AddReplacement("#HOMEURI#", AppGlobals.HomePageURI);
            // Finish is called after the last AddReplacement and before the set is handed to the
            // resource manager.
            replacements.Finish();
            AppResourceManager.SetReplacements(replacements);
        }

        public static void InitializeLogging(string? logFilename = null)
        {
            try
            {
                // With logging disabled, an active logger writes one last line and is then
                // detached; _log is kept for later re-enabling.
                if (!Settings.LogEnabled)
                {
                    if (Internals.Log is not null)
                    {
                        Internals.Log.Info("Application logging disabled via settings.");
                        Internals.Log = null;
                    }
                    return;
                }

                // Remembers whether a logger was active before this call, so the "enabled" line is
                // written only when logging is newly switched on and not on repeated calls.
                var created = Internals.Log is null;
                // The Log instance is created once and reused; turning logging off and on again
                // reattaches the same file instead of opening a new one.
                if (_log is null)
                {
                    _logFilename = logFilename ?? AppGlobals.GetLogFilename();
                    var logDir = Path.GetDirectoryName(_logFilename);
                    if (!string.IsNullOrEmpty(logDir))
                    {
                        Directory.CreateDirectory(logDir);
                    }
                    _log = new Log();
                    _log.Initialize(_logFilename, AppGlobals.AppBaseName, Settings.LogLevel, false, false, true);
                }
                Internals.Log = _log;
                if (created)
                {
                    Internals.Log?.Info("Application logging enabled. {0} {1}. Log file: {2}", Product.ProductName, Product.VersionString, _logFilename);
                }
            }
            catch (Exception)
            {
                //try to ignore.
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            InitLanguage();
            // The log file choice depends on whether the arguments describe a self-update run, so
            // logging starts before TryRunAsUpdater and the updater's own work is recorded in its
            // separate file.
            InitializeLogging(SingleFileUpdate.Parse(e.Args) is null ? null : AppGlobals.GetUpdaterLogFilename());

            // When the process was started to apply an update, it ends here, before the
            // single-instance check, update clean-up and the main window.
            if (AppUpdater.TryRunAsUpdater(e.Args))
            {
                Shutdown();
                return;
            }

            Internals.Log?.Info("=== {0} {1} starting ===", Product.ProductName, Product.VersionString);

            // Clean-up runs before the single-instance check, so a second instance that is about
            // to exit also performs it.
            AppUpdater.CleanUpAfterStart(AppGlobals.ProductID, AppGlobals.GetUpdateStagingDirectory());

            // A second instance releases its single-instance state through ShutdownApp instead of
            // calling Shutdown directly.
            if (!SingleInstance.IsFirstInstanceOfApplication(true))
            {
                ShutdownApp();
                return;
            }

            // "--preview <scenario>" shows a fixed UI state instead of discovering the targets.
            var preview = PreviewScenarioOf(e.Args);

            wnd = new MainWindow(Settings);
            if (preview is not null)
            {
                // The view must not start its own discovery, which would replace the fixture.
                wnd.View.AutoStart = false;
                try
                {
                    PreviewScenarios.Apply(wnd.View, preview);
                    Internals.Log?.Info("Preview scenario '{0}' shown.", preview);
                }
                catch (ArgumentException ex)
                {
                    Internals.Log?.Warning(ex.Message);
                    MessageBoxEx.Show(ex.Message + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, PreviewScenarios.Names),
                        MelsaRa.UpdateManager.WinApp.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                    ShutdownApp();
                    return;
                }
            }
            wnd.Show();

            _updater = new AppUpdater(new AppUpdateContext
            {
                ProductId = AppGlobals.ProductID,
                Settings = Settings,
                PersistSettings = () => Settings.Save(true),
                StagingDirectory = AppGlobals.GetUpdateStagingDirectory(),
                UpdatesSuppressed = static () => RecoveryEnvironment.AmIRecoveryEnvironment
            });
            wnd.AttachUpdater(_updater);
            // The update check is not awaited, so startup continues while it runs; its exceptions
            // are not observed here.
            _ = _updater.CheckIfDueAsync();
        }

        /// <summary>The scenario named after "--preview", or null without the switch.</summary>
        internal static string? PreviewScenarioOf(string[] args)
        {
            var index = Array.FindIndex(args, static a => string.Equals(a, AppGlobals.PreviewSwitch, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return null;
            }

            // A switch without a name asks for a name that is not there; the list of names is shown.
            return index + 1 < args.Length ? args[index + 1] : string.Empty;
        }

        public void ShutdownApp()
        {
            SingleInstance.DeInitialize();
            Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                Internals.Log?.Info("Application exiting: {0} {1}.", Product.ProductName, Product.VersionString);
                Internals.Log?.DeInitialize();
            }
            catch
            {
            }

            base.OnExit(e);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var msg = e.ExceptionObject.ToString() ?? string.Empty;
            Internals.Log?.Error("Unhandled exception: {0}", msg);
            // The view records the exception for the session diagnostics and reports it once for
            // the running operation.
            if (e.ExceptionObject is Exception exception)
            {
                try
                {
                    wnd?.View.ReportUnhandledException(exception);
                }
                catch
                {
                }
            }
            try
            {
                // The localized dialog may fail during a crash or before resources load, so the
                // plain MessageBox with a fixed title is the fallback.
                MessageBoxEx.Show(msg, MelsaRa.UpdateManager.WinApp.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
                MessageBox.Show(msg, AppGlobals.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
