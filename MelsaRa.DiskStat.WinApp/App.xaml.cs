/*
 * Runs the application's startup and shutdown sequence. Startup loads configuration, turns on
 * logging if enabled, and makes sure only one instance runs. It then reads command-line
 * parameters, applies the language and text replacements, shows a splash screen, and opens the
 * main window. Order matters: parameters and user settings must be in place before the language
 * and splash steps read them. Exit and shutdown paths clear cached disk image passwords, write a
 * closing log entry and release the single-instance hold.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.FileSystem.Security;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.Main;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Windows;

namespace MelsaRa.DiskStat.WinApp;

public partial class App : Application
{
	/// <summary>
	/// Created as part of constructing App, so the GUID is read before configuration is loaded in
	/// Application_Startup.
	/// </summary>
	private readonly SingleInstance SingleInstance = new SingleInstance(SharedConfig.SingleInstanceGuid);
	public MainWindow? MainWnd;
	private BasicUserSettings BasicUserSettings = new BasicUserSettings();
	private AppResourceManager AppResourceManager = new AppResourceManager();

	/// <summary>
	/// Static, so the parsed command-line parameters stay available to ShowSplashScreen and
	/// InitLanguage after ParseParameters fills them.
	/// </summary>
	private static AppStartUI AppStart = new AppStartUI();
	private string[]? Args;

	/// <summary>
	/// Stays null when no splash is shown, such as when running in background, so CloseSplashScreen
	/// can be called either way.
	/// </summary>
	public static SplashWindow? StaticSplash = null;
	public static bool RunInBackground => false;

	/// <summary>
	/// Each read builds a new settings object. The text margin puts the label 95 px from the left
	/// and 415 px down, which is 45 px above the bottom of the 460 px high window.
	/// </summary>
	public static SplashWindow.SplashWindowSettings SplashWindowSettings =>
		new SplashWindow.SplashWindowSettings()
		{
			SplashScreenPath = "pack://application:,,,/;component/Resources/splash.png",
			Width = 526,
			Height = 460,
			Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
			Text = MelsaRa.DiskStat.WinApp.Properties.Resources.SplashScreen_Initializing,
			Margin = new Thickness(95, 415, 0, 0),
		};

	private void ShowSplashScreen()
	{
		// Reads the parsed parameters, so ParseParameters must already have run. WindowPosition
		// comes from BasicUserSettings, which InitLanguage initializes first.
		if (!AppStart.Param.RunApplicationInBackground)
		{
			StaticSplash = new SplashWindow(SplashWindowSettings, BasicUserSettings.WindowPosition);
			StaticSplash.Show(false, true);
		}
	}

	public void CloseSplashScreen()
	{
		// Setting the field back to null lets a second call do nothing.
		if (StaticSplash != null)
		{
			StaticSplash.Close();
			StaticSplash = null;
		}
	}

	private void InitLanguage()
	{
		// Needs SharedConfig.Load to have succeeded, because the settings filename comes from the
		// loaded user settings.
		BasicUserSettings.Init(SharedConfig.UserSettings.GetConfigFilename());
		// A language code from the command line wins over the saved culture. If LangCode is null
		// or empty, BasicUserSettings.LanguageCulture is used.
		MelsaRa.Shared.Lib.UI.Support.UICulture.SetCurrentCulture(!string.IsNullOrEmpty(AppStart.Param.LangCode) ? SettingsBase.ConvertLangCodeToCulture(AppStart.Param.LangCode) : BasicUserSettings.LanguageCulture, null);
		// Sets fixed values for the #NAME# placeholder tokens used in resource texts. Finish is
		// called once, after every token is added and before the set is handed to the resource
		// manager.
		var replacements = new AppResourceManager.ReplacementTexts();
		replacements.AddReplacement("#APPNAME#", "O&O DiskCommander");
		replacements.AddReplacement("#APPNAMEFULL#", SharedGlobals.ApplicationNameFull);
		replacements.AddReplacement("#REGWIZARD#", "O&O RegWizard");
		replacements.AddReplacement("#VALNOLIO#", "O&O ValnoLio");
		replacements.AddReplacement("#HOMEURI#", SharedGlobals.HomePageURI);
		replacements.AddReplacement("#FORTRESSMODE#", MelsaRa.DiskStat.WinApp.Properties.Resources.FortressMode);
		replacements.AddReplacement("#COMPANY#", "O&O");
		replacements.AddReplacement("#DISKIMAGE#", "O&O DiskImage");
		replacements.Finish();
		AppResourceManager.SetReplacements(replacements);
	}

	private void Application_Startup(object sender, StartupEventArgs e)
	{
		StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.App_Startup);

		// Assigned before any other startup step runs.
		CryptoClient.PK = "<RSAKeyValue><Modulus>4ztWo+6NHkOHGkjL1mvSK5ep1gbTZH02wf/iMrVfTtXBhKx6xOv6vxSPBYeeYACKWyLTJJ8GagEYaYmawCnYjizZ9/oxJlJks08S5xrreWkGK4AQGB0Uq74p9PKIGMJXvQSvzT17xKVv0lwuTDnHZYC6M0qVbRWb2sdzYmT7TvKwhIQkjzKJcjZVLbWQZKHE0C300AmkAJRbX3QMoyofiScaGPVrst0S3e9diiAsvVe16Iu4Y9OE2DV/f2gYZ1MmL3dwfgwVmqWkUDmARh7GHBkO+kBiDgdK1RoBDTYx8rpDrxwQ9aIn+2twAkP2i+0FqFyazwAP0vG/xSb77gIPwt/k/bwQrpO7Ge0veAvnZqcX0NQ2E7WG9+EcmytKZuTIDnYD7lgLMSNwhr8MkgPe0duJUfQpPUJIGChUnmNQEoYXGjuhtaL4hz1nzEDdrjetyamcSIn5vEZMx9zxtQw9ATmbunJMUBjx9sASCLtab8vzbiDe103iFDh2sXLGtx2WOt9qFj9hkYW3JwZqL0rTMvB96lGnU8xO+zHTtSfGUjEQtJl2MBFcWyhgy65RlLy+1EurlW+RS/9Uj4fIndvpJf5xPFb5pxzDAAKI8apuQfLGzZ5zxjb9qLUtDL1KZqErXC9yycCnZPFWeEMmmfm6Xz/ymsbdE4pjzpCxHYLlsM0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		if (!SharedConfig.Load())
		{
			// The log is only created further below, so this message is written only if a log
			// object already exists. The ?. call skips it otherwise.
			Logging.Internals.Log?.Info("Application configuration failed to initialize: application will be shut down");

			if (!RunInBackground)
				MessageBoxEx.Show(MelsaRa.DiskStat.WinApp.Properties.Resources.Error_ConfigurationCouldNotBeLoaded_Msg, MelsaRa.DiskStat.WinApp.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error, false);

			ShutdownApp();
			return;
		}

		StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.App_Configuration_Initialized);

		// When logging is disabled, no Log is created here, and every later Log?. call does
		// nothing.
		if (SharedConfig.UserSettings.LogEnabled)
		{
			Logging.Internals.Log = new Log();
			Logging.Internals.Log?.Initialize(SharedConfig.LoggingFilenamePath, "SELVONIX", SharedConfig.UserSettings.LogLevel, loadNativeLanguageResources: false, progressMeter: false, appCanBeShutDown: true);
		}

		// Attached only once configuration and logging are ready, so the handler can use both.
		Dispatcher.UnhandledException += OnDispatcherUnhandledException;

		// A second instance quits here, before parsing arguments or showing any window.
		if (!SingleInstance.IsFirstInstanceOfApplication())
		{
			Logging.Internals.Log?.Info("Another instance of this application is running: this instance will be shut down");
			ShutdownApp();
			return;
		}

		StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.App_PreStartupChecks);

		AppStart.ParseParameters(e.Args);

		// Kept so that RestartApp can pass the same command line to the new process.
		Args = e.Args;

		MelsaRa.Shared.FileSystem.Config.DatabasePath = SharedConfig.StartupPath;

		InitLanguage();

		StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.App_Init_Localization);

		ShowSplashScreen();

		StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.App_Init_Splashscreen);

		Logging.Internals.Log?.Info(MelsaRa.DiskStat.WinApp.Properties.Resources.Log_AppStart, "O&O DiskCommander", Product.VersionString);

		StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.App_Init_SharedConfig);

		// Registered as Current.MainWindow before being shown. The splash screen is closed only
		// after this window appears.
		MainWnd = new MainWindow();
		Current.MainWindow = MainWnd;
		MainWnd.Show();

		StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.App_Init_Window);

		CloseSplashScreen();
	}

	private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
	{
		// Handled is left false, so WPF still treats the exception as unhandled after the dialog
		// is dismissed.
		var messageText = string.Format(MelsaRa.DiskStat.WinApp.Properties.Resources.Main_UnhandledException, e.Exception.Message, e.Exception.HResult);
		Logging.Internals.Log?.Error(messageText, e.Exception);
		var caption = $"{Product.ProductName} {Product.VersionStringComplete}";
		MessageBox.Show(messageText, caption, MessageBoxButton.OK, MessageBoxImage.Error);
	}

	protected override void OnExit(ExitEventArgs e)
	{
		// Errors during cleanup are swallowed, so base.OnExit runs in all cases.
		try
		{
			DiskImagePasswordManager.Instance.ClearAll();
			Logging.Internals.Log?.Info(MelsaRa.DiskStat.WinApp.Properties.Resources.Log_AppExits, "O&O DiskCommander", Product.VersionString);
			Logging.Internals.Log?.DeInitialize();
		}
		catch { }

		base.OnExit(e);
	}

	public void ShutdownApp()
	{
		Logging.Internals.Log?.Info("Initiating safe app shutdown");
		// DeInitialize runs before Shutdown is requested.
		SingleInstance.DeInitialize();
		Shutdown();
	}

	public void RestartApp()
	{
		// When ExecutablePath is null, nothing happens and the current instance keeps running.
		// Args is null if called before Application_Startup has stored it.
		if (Product.ExecutablePath != null)
		{
			Logging.Internals.Log?.Info("Restarting app");
			ProcessManager.StartProcess(Product.ExecutablePath, new ProcessManager.Parameters() { RunAsAdmin = false, Args = Args });
			ShutdownApp();
		}
	}

	/// <summary>
	/// Init EULA
	/// </summary>
	/// <returns>Returns <c>true</c> if the EULA has been accepted.</returns>
	private static bool EULA_Init()
	{
		// Returns early once acceptance has been saved, so the dialog is shown at most until the
		// first acceptance.
		if (SharedConfig.GlobalSettings.EULAWasAcceptedByUser)
			return true;

		// Set app shutdown mode to ShutdownMode.OnExplicitShutdown to prevent
		// the app from shutting down when we close the EULA window.
		Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

		var eula = new EULADialog(new EULADialog.EULAOptions() { AppName = SharedGlobals.ApplicationNameFull, CallingAssembly = System.Reflection.Assembly.GetExecutingAssembly() });
		if (eula.ShowDialog() == true)
		{
			// Only on acceptance is the normal shutdown mode restored. On decline it stays
			// OnExplicitShutdown, so the app keeps running until Shutdown is called.
			Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
			SharedConfig.GlobalSettings.EULAWasAcceptedByUser = true;
			SharedConfig.GlobalSettings.Save();
			return true;
		}
		else return false;
	}
}
