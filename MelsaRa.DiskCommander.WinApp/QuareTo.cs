/*
 * Runs the WPF application's startup, shutdown and error handling. Application_Startup goes
 * through a fixed order: it sets the licensing key, checks the edition, loads the configuration,
 * starts logging and parses arguments. It then handles the early exits for shell integration,
 * silent command line runs and the premium handoff, followed by the single instance check,
 * language setup, splash and main window. Parsed startup values stay in the shared AppStart object
 * until the window claims them once through the Take methods. A throttled dispatcher exception
 * handler decides whether the application may continue, and OnExit releases helpers before closing
 * the log.
 */
using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Controls.Toolbar;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Windows;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.Logic.Cli;
using MelsaRa.DiskCommander.WinApp.Logic.Integration;
using MelsaRa.DiskCommander.WinApp.Logic.SystemFiles;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.DiskCommander.WinApp.Licensing;

namespace MelsaRa.DiskCommander.WinApp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Null until Application_Startup creates the window. It is also assigned to
        /// Current.MainWindow there.
        /// </summary>
        public MainWindow MainWnd;

        /// <summary>
        /// Holds the parsed command line. Its Param fields are filled by ParseParameters in
        /// Application_Startup and cleared one by one by the Take methods.
        /// </summary>
        private static readonly AppStartUI AppStart = new();

        /// <summary>
        /// The metadata overrides are registered once per type, before this class creates any
        /// toolbar button.
        /// </summary>
        static App()
        {
            // Enable tooltips also on disabled elements
            foreach (Type type in new[] { typeof(ToolbarButton), typeof(ToolbarToggleButton) })
            {
                FrameworkElement.ToolTipProperty.OverrideMetadata(type, new FrameworkPropertyMetadata(ShowOwnToolTip));
            }

            // Runs whenever the ToolTip property of either button type changes. A non-null tooltip
            // turns on the tooltip service and allows display while the button is disabled.
            // Setting it back to null leaves both flags as they were.
            static void ShowOwnToolTip(DependencyObject sender, DependencyPropertyChangedEventArgs e)
            {
                if (e.NewValue is not null)
                {
                    System.Windows.Controls.ToolTipService.SetIsEnabled(sender, true);
                    System.Windows.Controls.ToolTipService.SetShowOnDisabled(sender, true);
                }
            }
        }

        /// <summary>
        /// Keeps the raw command line so that RestartApp can start the new process with the same
        /// arguments.
        /// </summary>
        private string[] Args;

        // Set from the Startup handler when a restarted instance carries a resume request
        public static bool IsRestartAfterElevation { get; private set; }

        /// <summary>
        /// Fixed to false, so a configuration load failure always shows its message box.
        /// </summary>
        public static bool RunInBackground => false;

        public static bool SuppressInteractiveLicensing { get; set; }

        /// <summary>
        /// Hands the startup scan target to the window exactly once.
        /// </summary>
        public static string TakeStartupScanPath()
        {
            // Reading and then clearing makes the value one-shot: a path "D:\" is returned by the
            // first call, and every later call returns an empty string.
            string path = AppStart.Param.ScanPath;
            AppStart.Param.ScanPath = string.Empty;
            return path;
        }

        /// <summary>
        /// Hands a resume request to the window exactly once.
        /// </summary>
        public static string TakeResumeScanTarget()
        {
            string target = AppStart.Param.ResumeTarget;
            AppStart.Param.ResumeTarget = string.Empty;
            return target;
        }

        /// <summary>
        /// Same read-then-clear pattern as the other Take methods, for the resume tab key.
        /// </summary>
        public static string TakeResumeScanTab()
        {
            string tabKey = AppStart.Param.ResumeTab;
            AppStart.Param.ResumeTab = string.Empty;
            return tabKey;
        }

        /// <summary>
        /// Hands a resumed search query to the window exactly once.
        /// </summary>
        public static string TakeResumeSearchQuery()
        {
            string query = AppStart.Param.SearchQuery;
            AppStart.Param.SearchQuery = string.Empty;
            return query;
        }

        /// <summary>
        /// Null when no splash is shown, for example for a background instance, and again after
        /// CloseSplashScreen.
        /// </summary>
        public static SplashWindow StaticSplash;

        /// <summary>
        /// Exists only while a splash is shown. CloseSplashScreen stops it and clears it.
        /// </summary>
        private DispatcherTimer _splashFallbackTimer;

        // Upper bound so the splash never outlives a slow start
        private static readonly TimeSpan SplashMaximumWait = TimeSpan.FromMilliseconds(1500);

        /// <summary>
        /// Each read builds a new settings object. The text margin of 95,415 places the status text
        /// inside the 526 by 460 splash image.
        /// </summary>
        public static SplashWindow.SplashWindowSettings SplashWindowSettings
        {
            get
            {
                return new SplashWindow.SplashWindowSettings
                {
                    SplashScreenPath = "pack://application:,,,/;component/Resources/splash.png",
                    Width = 526,
                    Height = 460,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)),
                    Text = MelsaRa.DiskCommander.WinApp.Properties.Resources.SplashScreen_Initializing,
                    Margin = new Thickness(95, 415, 0, 0)
                };
            }
        }

        private BasicUserSettings BasicUserSettings = new();

        private AppResourceManager AppResourceManager = new();

        /// <summary>
        /// Keyed by a GUID from the configuration. ShutdownApp releases it.
        /// </summary>
        private readonly SingleInstance SingleInstance = new(SharedConfig.SingleInstanceGuid);

        private void ShowSplashScreen()
        {
            // Background instances never show a splash screen
            if (!AppStart.Param.RunApplicationInBackground)
            {
                // Uses the saved window position that InitLanguage copies in, so InitLanguage must
                // run before this method.
                StaticSplash = new SplashWindow(SplashWindowSettings, BasicUserSettings.WindowPosition);
                StaticSplash.Show(false, true);
            }
        }

        public void CloseSplashScreen()
        {
            // The timer is stopped first so a pending Tick cannot close the splash again. With
            // both fields nulled, repeated calls do nothing.
            _splashFallbackTimer?.Stop();
            _splashFallbackTimer = null;

            if (StaticSplash is not null)
            {
                StaticSplash.Close(null);
                StaticSplash = null;
            }
        }

        /// <summary>
        /// Hides the splash when it is still shown after the allowance, so a slow startup shows the
        /// window with its initialization overlay.
        /// </summary>
        private void StartSplashFallbackTimer()
        {
            // Without a splash there is nothing to hide, so no timer is created.
            if (StaticSplash is null)
            {
                return;
            }

            // Bound to the application dispatcher, so Tick runs on the UI thread.
            // CloseSplashScreen stops the timer, so it fires at most once, 1500 ms after start.
            _splashFallbackTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
            {
                Interval = SplashMaximumWait
            };
            _splashFallbackTimer.Tick += (_, _) =>
            {
                Internals.Log?.Info("Initialization is taking longer than {0} ms: showing the window with its initialization overlay", SplashMaximumWait.TotalMilliseconds);
                CloseSplashScreen();
            };
            _splashFallbackTimer.Start();
        }

        private void InitLanguage()
        {
            // Copies from SharedConfig.UserSettings, which is only valid after SharedConfig.Load
            // has succeeded in Application_Startup.
            BasicUserSettings.AppViewMode = SharedConfig.UserSettings.AppViewMode;
            BasicUserSettings.Language = SharedConfig.UserSettings.Language;
            BasicUserSettings.WindowPosition = SharedConfig.UserSettings.WindowPosition ?? string.Empty;

            // A language code given on the command line takes precedence over the saved language
            // setting.
            UICulture.SetCurrentCulture(!string.IsNullOrEmpty(AppStart.Param.LangCode) ? MelsaRa.Shared.Lib.Base.Settings.SettingsBase.ConvertLangCodeToCulture(AppStart.Param.LangCode) : BasicUserSettings.LanguageCulture, null, false);

            // Placeholder tokens in the resource texts are mapped to fixed names. Finish is called
            // before the set is handed to the resource manager.
            AppResourceManager.ReplacementTexts repls = new();

            repls.AddReplacement("#APPNAME#", "ALRITRA DiskCommander");
            repls.AddReplacement("#APPNAMEFULL#", SharedGlobals.ApplicationNameFull);
            repls.AddReplacement("#REGWIZARD#", "ALRITRA RegWizard");
            repls.AddReplacement("#VALNOLIO#", "ALRITRA ValnoLio");
            repls.AddReplacement("#HOMEURI#", SharedGlobals.HomePageURI);
            repls.AddReplacement("#FORTRESSMODE#", MelsaRa.DiskCommander.WinApp.Properties.Resources.FortressMode);
            repls.AddReplacement("#COMPANY#", "ALRITRA");
            repls.AddReplacement("#DISKIMAGE#", "ALRITRA DiskImage");
            repls.Finish();

            AppResourceManager.SetReplacements(repls);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.ProcessEntry);

            // The licensing public key is set first, before any edition or configuration check
            // runs.
            MelsaRa.License.ClientLib.Crypto.CryptoClient.PK = "<RSAKeyValue><Modulus>4ztWo+6NHkOHGkjL1mvSK5ep1gbTZH02wf/iMrVfTtXBhKx6xOv6vxSPBYeeYACKWyLTJJ8GagEYaYmawCnYjizZ9/oxJlJks08S5xrreWkGK4AQGB0Uq74p9PKIGMJXvQSvzT17xKVv0lwuTDnHZYC6M0qVbRWb2sdzYmT7TvKwhIQkjzKJcjZVLbWQZKHE0C300AmkAJRbX3QMoyofiScaGPVrst0S3e9diiAsvVe16Iu4Y9OE2DV/f2gYZ1MmL3dwfgwVmqWkUDmARh7GHBkO+kBiDgdK1RoBDTYx8rpDrxwQ9aIn+2twAkP2i+0FqFyazwAP0vG/xSb77gIPwt/k/bwQrpO7Ge0veAvnZqcX0NQ2E7WG9+EcmytKZuTIDnYD7lgLMSNwhr8MkgPe0duJUfQpPUJIGChUnmNQEoYXGjuhtaL4hz1nzEDdrjetyamcSIn5vEZMx9zxtQw9ATmbunJMUBjx9sASCLtab8vzbiDe103iFDh2sXLGtx2WOt9qFj9hkYW3JwZqL0rTMvB96lGnU8xO+zHTtSfGUjEQtJl2MBFcWyhgy65RlLy+1EurlW+RS/9Uj4fIndvpJf5xPFb5pxzDAAKI8apuQfLGzZ5zxjb9qLUtDL1KZqErXC9yycCnZPFWeEMmmfm6Xz/ymsbdE4pjzpCxHYLlsM0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            // The edition check runs before the configuration load and ends the process with exit
            // code 1 when it fails.
            if (!IsValnoLioEditionAllowedHere())
            {
                Shutdown(1);
                return;
            }

            if (!SharedConfig.Load(false))
            {
                Internals.Log?.Info("Application configuration failed to initialize: application will be shut down");

                if (!RunInBackground)
                {
                    _ = MessageBoxEx.Show(MelsaRa.DiskCommander.WinApp.Properties.Resources.Error_ConfigurationCouldNotBeLoaded_Msg, MelsaRa.DiskCommander.WinApp.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error, false);
                }

                ShutdownApp();
                return;
            }

            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.ConfigurationLoaded);

            // Disk image support is turned off for this edition right after the configuration has
            // loaded.
            if (Edition.IsValnoLio)
            {
                SharedConfig.EnableDiskImageSupport = false;
            }

            ContentFontScaleManager.ApplyFromSettings();

            // When logging is disabled, Internals.Log stays null, which is why every log call uses
            // the null-conditional operator.
            if (SharedConfig.UserSettings.LogEnabled)
            {
                // Start logging as late as possible
                Internals.Log = new MelsaRa.Shared.Lib.Base.Logging.Log();
                Internals.Log?.Initialize(SharedConfig.LoggingFilenamePath, "SELVONIX", SharedConfig.UserSettings.LogLevel, false, false, true);
            }

            // Registered after logging starts, so unhandled UI-thread exceptions can reach the
            // log.
            Dispatcher.UnhandledException += OnDispatcherUnhandledException;

            bool restartedAfterElevation = AppStart.ParseParameters(e.Args);
            // Derived from the parsed resume fields, not from the ParseParameters result. For
            // example, a non-empty ResumeTab alone makes it true.
            IsRestartAfterElevation = AppStart.Param.ResumeTarget.Length > 0
                || AppStart.Param.ResumeTab.Length > 0 || AppStart.Param.SearchQuery.Length > 0;
            Args = e.Args;

            // Handle Explorer integration switches early and exit afterwards
            if (AppStart.Param.RegisterShellIntegration || AppStart.Param.UnregisterShellIntegration)
            {
                // If both switches are given, unregistering wins.
                if (AppStart.Param.UnregisterShellIntegration)
                {
                    ExplorerIntegration.Unregister();
                }
                else
                {
                    ExplorerIntegration.Register();
                }
                Shutdown();
                return;
            }

            // Handle command line action run early, before the single instance check
            if (AppStart.Param.Silent)
            {
                // Runs before the single instance check, so a silent run works even while a
                // windowed instance is open. The runner's result becomes the process exit code.
                int exitCode = (int)CliRunner.Run(AppStart.Param, restartedAfterElevation);

                Internals.Log?.Info("Silent command line run finished with exit code {0}", exitCode);

                Shutdown(exitCode);
                return;
            }

            // Hand the run over to an installed premium edition when possible
            if (PremiumHandoff.TryHandOffToInstalledPremium(Args))
            {
                Shutdown();
                return;
            }

            bool handoffWritten = false;
            bool isFirstInstance;

            // When a scan path is given and another instance is running, the path is written to
            // the handoff and the check is repeated with true. If this instance then turns out to
            // be first after all, the written path is taken back below so it does not linger.
            if (!string.IsNullOrEmpty(AppStart.Param.ScanPath))
            {
                isFirstInstance = SingleInstance.IsFirstInstanceOfApplication(false);

                if (!isFirstInstance)
                {
                    // Hand the path over to the running instance
                    handoffWritten = ExplorerHandoff.WritePendingPath(AppStart.Param.ScanPath);
                    isFirstInstance = SingleInstance.IsFirstInstanceOfApplication(true);
                }
            }
            else
            {
                // Running app instance check
                isFirstInstance = SingleInstance.IsFirstInstanceOfApplication(true);
            }

            if (!isFirstInstance)
            {
                Internals.Log?.Info("Another instance of this application is running: this instance will be shut down");

                // ShutdownApp releases the single instance object before shutting down.
                ShutdownApp();
                return;
            }

            if (handoffWritten)
            {
                ExplorerHandoff.TakePendingPath();
            }

            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.SingleInstanceChecked);

            // The file system database path is pointed at the startup path before the main window
            // is created.
            MelsaRa.Shared.FileSystem.Config.DatabasePath = SharedConfig.StartupPath;

            InitLanguage();

            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.LanguageInitialized);

            if (!SharedConfig.IsFortressMode && !SharedConfig.IsValnoLio)
            {
                SystemFrame.Enable();
            }

            ShowSplashScreen();

            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.SplashShown);

            Internals.Log?.Info(MelsaRa.DiskCommander.WinApp.Properties.Resources.Log_AppStart, "ALRITRA DiskCommander", Product.VersionString);

            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.ReadyForMainWindow);

            // Assigning Current.MainWindow explicitly makes this window the one that
            // OnMainWindowClose shutdown mode refers to.
            MainWnd = new();
            Current.MainWindow = MainWnd;

            MainWnd.Show();

            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.MainWindowShown);

            // This timer covers the case where the splash is still shown after the allowance
            StartSplashFallbackTimer();
        }

        /// <summary>
        /// Holds timestamps of the unhandled errors from the last 10 seconds.
        /// </summary>
        private readonly Queue<DateTime> _recentUnhandledErrors = new();

        /// <summary>
        /// Set while the error box is open. Exceptions raised meanwhile are only logged and marked
        /// handled.
        /// </summary>
        private bool _showingUnhandledError;

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string message = string.Format(MelsaRa.DiskCommander.WinApp.Properties.Resources.Main_UnhandledException, e.Exception.Message, e.Exception.HResult);

            Internals.Log?.Error(message, e.Exception);

            if (_showingUnhandledError)
            {
                e.Handled = true;
                return;
            }

            // A failing message box that returns again and again (e.g. the dialog itself raising an
            // exception) must never render an endless stack of windows: continuation is disabled
            // for bursts so a faulty loop shuts the application down instead.
            DateTime now = DateTime.UtcNow;
            _recentUnhandledErrors.Enqueue(now);

            // Peek cannot fail, because the current time was just enqueued. Entries older than 10
            // seconds are dropped.
            while (now - _recentUnhandledErrors.Peek() > TimeSpan.FromSeconds(10))
            {
                _ = _recentUnhandledErrors.Dequeue();
            }

            // Example: errors at 0 s and 4 s leave a count of 2, so the application may continue.
            // A third error at 8 s makes the count 3, so Handled stays false and WPF's default
            // unhandled exception handling takes over.
            bool mayContinue = _recentUnhandledErrors.Count < 3;

            string caption = $"{Product.ProductName} {Product.VersionStringComplete}";
            string hint = mayContinue ? MelsaRa.DiskCommander.WinApp.Properties.Resources.Main_UnhandledException_Continue : MelsaRa.DiskCommander.WinApp.Properties.Resources.Main_UnhandledException_Closing;

            _showingUnhandledError = true;

            try
            {
                _ = MessageBox.Show($"{message}{Environment.NewLine}{Environment.NewLine}{hint}", caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _showingUnhandledError = false;
            }

            e.Handled = mayContinue;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The background probe and remote editors are released before logging closes, so their
            // shutdown can still be logged.
            WastedSpaceProbe.Shutdown();
            RemoteFileEditor.Instance.CloseAll();

            try
            {
                Internals.Log?.Info(@"Exit code {0}", e.ApplicationExitCode);
                Internals.Log?.Info(MelsaRa.DiskCommander.WinApp.Properties.Resources.Log_AppExits, "ALRITRA DiskCommander", Product.VersionString);
                Internals.Log?.DeInitialize();
            }
            catch
            {
                // Logging must never keep the application from exiting
            }

            base.OnExit(e);

            // Set after base.OnExit so the process reports the code that the application chose.
            Environment.ExitCode = e.ApplicationExitCode;
        }

        private bool IsValnoLioEditionAllowedHere()
        {
            // Every other combination is allowed. Only the ValnoLio edition in a non-ValnoLio
            // configuration is refused.
            if (!Edition.IsValnoLio || SharedConfig.IsValnoLio)
            {
                return true;
            }

            string message = string.Format(System.Globalization.CultureInfo.CurrentCulture, MelsaRa.DiskCommander.WinApp.Properties.Resources.ValnoLioOnly_Message, "ALRITRA DiskCommander", "ALRITRA ValnoLio");

            // Closing the message box then cannot end the application by itself.
            // Application_Startup calls Shutdown(1) afterwards.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            _ = MessageBoxEx.Show(message, "ALRITRA DiskCommander", MessageBoxButton.OK, MessageBoxImage.Error, false);

            return false;
        }

        public void ShutdownApp()
        {
            Internals.Log?.Info("Initiating safe app shutdown");

            SingleInstance.DeInitialize();

            Shutdown();
        }

        public void RestartApp()
        {
            // Without a known executable path, no restart happens and the application keeps
            // running.
            if (Product.ExecutablePath != null)
            {
                Internals.Log?.Info("Restarting app");
                // Starts the new process without elevation and with the original arguments, then
                // shuts this instance down.
                _ = ProcessManager.StartProcess(Product.ExecutablePath, new ProcessManager.Parameters { RunAsAdmin = false, Args = Args });
                ShutdownApp();
            }
        }

        // EULA
        private static bool EULA_Init()
        {
            // Returns immediately when the EULA was accepted before.
            if (SharedConfig.GlobalSettings.EULAWasAcceptedByUser)
            {
                return true;
            }

            // Make it sure that the parent window is not used when shutting down
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var eulaDialog = new EULADialog(new EULADialog.EULAOptions { AppName = SharedGlobals.ApplicationNameFull, CallingAssembly = Assembly.GetExecutingAssembly() });
            if (eulaDialog.ShowDialog() is true)
            {
                // The normal shutdown mode is restored only on acceptance. If the user declines,
                // the mode stays explicit and the method returns false.
                Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                SharedConfig.GlobalSettings.EULAWasAcceptedByUser = true;
                _ = SharedConfig.GlobalSettings.Save(true);
                return true;
            }
            return false;
        }
    }

    public static class ApplicationEx
    {
        /// <summary>
        /// Synchronously invokes an empty delegate at Background priority. The call returns only
        /// after queued work of higher priority has been processed. A null application makes this a
        /// no-op.
        /// </summary>
        public static void DoEvents(this Application app) => app?.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
    }

    // Installs the custom resource manager when the module is loaded
    internal static class CustomResourceManagerInstaller
    {
        /// <summary>
        /// Runs when the module loads, before any code in App, so the custom resource manager is in
        /// place before resources are read.
        /// </summary>
        [ModuleInitializer]
        internal static void Install() => CustomResourceManager.Install(typeof(CustomResourceManagerInstaller).Assembly);
    }

    public static class ProductURI
    {
        private static string VersionString
        {
            get
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;

                // Formats all four version parts with the invariant culture, for example 1.2.3.4.
                // Returns an empty string when the assembly has no version.
                return version != null ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision) : String.Empty;
            }
        }
    }
}
