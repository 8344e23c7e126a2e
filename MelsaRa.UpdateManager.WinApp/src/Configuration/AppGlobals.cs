using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;

using System.Diagnostics;
using System.Xml.Serialization;

namespace MelsaRa.UpdateManager.WinApp.Configuration;

/// <summary>
/// Provides application wide constants and values.
/// </summary>
public static class AppGlobals
{
	public const string CompanyShortName				= "ALRITRA";
	public const string CompanyName						= "ALRITRA Software GmbH";
	public const string FolderCompanyName				= "MelsaRa";
	public const string ApplicationName					= "ALRITRA UpdateManager";

	public const string AppBaseName						= "GalteVia";

	// Tool id used to read the shared tool hosting
	public const string SharedToolId					= "UpdateManager";

	// Command line switch for the UI preview: --preview <scenario>
	public const string PreviewSwitch					= "--preview";


	public static string HomePageURI					{ get { return @"https://www.melsara.com/"; } }

	private static SharedToolHosting _hosting;
	/// <summary>
	/// Read on first access and cached. Without a lock, two threads may each call Read once.
	/// </summary>
	public static SharedToolHosting Hosting				=> _hosting ?? (_hosting = SharedToolHosting.Read(SharedToolId));


	public static readonly Guid AppSingleInstanceGuid	= new Guid( "48d84598-554a-40aa-b7a1-f86d7f7ee781" );
	public static readonly Guid ProductID				= new Guid( "c8fd204a-9afd-4097-bdaa-afc0271aee50" );


	//i English, German, Spanish, French, Italian, Japanese, Russian, Chinese
	public static readonly IReadOnlyList<string> Localizations = ["en", "de", "es", "fr", "it", "ja", "ru", "zh"];

	// No Go-ID base is assigned to this product yet; online help then opens the home page.
	public static bool HasGoIdBase						=> false;

	//d Returns the filename of the user settings file for the applicaton
	public static string GetUserSettingsFilename()
	{
		// User settings are stored under the roaming profile; the logs, the session diagnostics
		// and the update staging files use the local profile.
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderCompanyName, AppBaseName, "usersettings.xml");
	}


	/// <summary>
	/// Returns the directory where a downloaded update is staged.
	/// </summary>
	public static string GetUpdateStagingDirectory()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderCompanyName, AppBaseName, "Update");
	}


	//d Returns the filename of the application log file
	public static string GetLogFilename()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderCompanyName, AppBaseName, "GalteVia.log");
	}


	/// <summary>
	/// Returns the log file of the updater.
	/// </summary>
	public static string GetUpdaterLogFilename()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderCompanyName, AppBaseName, "GalteVia.update.log");
	}


	/// <summary>
	/// Returns the file the diagnostics of the current session are written to.
	/// </summary>
	public static string GetSessionDiagnosticsFilename()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderCompanyName, AppBaseName, "GalteVia.session.log");
	}


	public static void OpenHomePage()
	{
		var startInfo = new ProcessStartInfo(HomePageURI)
		{
			UseShellExecute = true
		};
		Process.Start(startInfo);
	}
}


/// <summary>
/// User settings of the application.
/// </summary>
[Serializable]
[XmlRoot("Settings")]
public class AppUserSettings : BasicUserSettings, IUpdateSettings, ILogSettings
{
	//d Whether update checks are active
	public bool UpdateCheckEnabled { get; set; } = true;

	//d Last time an update check was performed
	public DateTime? LastUpdateCheckUtc { get; set; }

	//d Version of an update that has been found and was not yet installed
	public string UpdateAvailableVersion { get; set; }

	/// <summary>
	/// XmlSerializer skips private fields, so the path is never written into the settings file
	/// itself.
	/// </summary>
	private string _configFilename;

	// Opt-out switch for the product cards
	public bool DoNotShowProductCards { get; set; }

	// The Installed list also shows superseded and partially installed packages
	public bool ShowSupersededUpdates { get; set; }

	// The Windows Update search also lists the hidden updates
	public bool ShowHiddenUpdates { get; set; }

	// The Windows Update search includes driver updates
	public bool IncludeDriverUpdates { get; set; }

	// The component offers no diagnostic log at the moment:
	// only the regular application log is available
	public bool HasDiagnosticLog => false;

	/// <summary>
	/// Excluded from XML so the fixed value is neither saved nor read back.
	/// </summary>
	[XmlIgnore]
	public bool DiagnosticLogEnabled { get => false; set {} }

	public string DiagnosticLogLocation => null;

	public bool NewsletterSubscribed { get; set; }

	public override string GetConfigFilename()
	{
		// Empty until InitSettings has been called.
		return _configFilename ?? String.Empty;
	}

	public bool InitSettings(string configFilename)
	{
		// Stored before loading, so GetConfigFilename returns the path even when loading fails.
		_configFilename = configFilename;

		AppUserSettings temp = SettingsBase.Load(typeof(AppUserSettings), configFilename) as AppUserSettings;
		// On failure the current values stay as they are.
		if (temp == null)
			return false;

		// Only the properties listed here are taken from the file; a newly added setting is lost
		// on load unless it is copied here too.
		AppViewMode					= temp.AppViewMode;
		Language					= temp.Language;
		WindowPosition				= temp.WindowPosition;
		LogEnabled					= temp.LogEnabled;
		LogLevel					= temp.LogLevel;
		UpdateCheckEnabled			= temp.UpdateCheckEnabled;
		LastUpdateCheckUtc			= temp.LastUpdateCheckUtc;
		UpdateAvailableVersion		= temp.UpdateAvailableVersion;
		DoNotShowProductCards		= temp.DoNotShowProductCards;
		NewsletterSubscribed		= temp.NewsletterSubscribed;
		ShowSupersededUpdates		= temp.ShowSupersededUpdates;
		ShowHiddenUpdates			= temp.ShowHiddenUpdates;
		IncludeDriverUpdates		= temp.IncludeDriverUpdates;

		return true;
	}
}

