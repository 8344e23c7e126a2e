using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;

using Microsoft.Win32;

using System.Diagnostics;
using System.Globalization;
using System.Xml.Serialization;

namespace MelsaRa.CheckAndRepair.WinApp.Configuration;

/// <summary>
/// Provides application wide constants and values.
/// </summary>
public static class AppGlobals
{
	public const string CompanyShortName				= "ALRITRA";
	public const string CompanyShortNameWithSpace		= "ALRITRA ";
	public const string CompanyName						= "ALRITRA Software GmbH";
	public const string FolderCompanyName				= "MelsaRa";
	public const string ApplicationName					= "ALRITRA CheckAndRepair";

	public const string AppBaseName						= "AlveRo";
	public const string ElmeTo						= "renlero";

	public const string ApplicationIcon					= "pack://application:,,,/Resources/appicon.ico";

	// Tool id used to read the shared tool hosting
	public const string SharedToolId					= "CheckAndRepair";

	// Command line switch for the offline Windows installation repair
	// (DISM and chkdsk against an inactive Windows drive)
	public const string OfflineSwitch					= "/offline";

	// Set when the process is started with the /offline switch
	public static bool OfflineMode						{ get; set; }


	public static string HomePageURI					{ get { return @"https://www.melsara.com/"; } }

	private static SharedToolHosting _hosting;
	/// <summary>
	/// Read on first access and cached. Without a lock, two threads may each call Read once.
	/// </summary>
	public static SharedToolHosting Hosting				=> _hosting ?? (_hosting = SharedToolHosting.Read(SharedToolId));


	public static readonly Guid AppSingleInstanceGuid	= new Guid( "7A4E0F1D-2B8C-4C46-9D5B-64C39A1E58F2" );
	public static readonly Guid ProductID				= new Guid( "bbb83a54-107e-48f8-a12e-5184332f1976" );


	// Constants for HTML online help and context sensitive help
	public const int HelpID_Help						= 100;
	public const int HelpID_AboutDialog					= 101;
	public const int HelpID_SettingsDialog				= 102;

	public const int HelpID_MainWindow					= 200;
	public const int HelpID_CheckAndRepairControl		= 201;


	//i English, German, Spanish, French, Italian, Japanese, Russian, Chinese
	public static readonly IReadOnlyList<string> Localizations = ["en", "de", "es", "fr", "it", "ja", "ru", "zh"];

	public static int BaseGoID							{ get { return 91712; } }

	static AppGlobals()
	{
		// Runs before the first member of this class is used, so the base id is set before
		// anything else here is used.
		GoID.SetBaseID(BaseGoID);
	}

	//d Returns the filename of the user settings file for the applicaton
	public static string GetUserSettingsFilename()
	{
		// User settings are stored under the roaming profile; the log, updater log and update
		// staging files use the local profile.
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
		return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderCompanyName, AppBaseName, "AlveRo.log");
	}


	/// <summary>
	/// Returns the log file of the updater.
	/// </summary>
	public static string GetUpdaterLogFilename()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderCompanyName, AppBaseName, "AlveRo.update.log");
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

	/// <summary>
	/// The explicit implementation forwards to the base property, so both views share one value.
	/// </summary>
	bool ILogSettings.LogEnabled
	{
		get => base.LogEnabled;
		set => base.LogEnabled = value;
	}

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

		return true;
	}
}


/// <summary>
/// The UI language of a boot media start, taken from the registry of the boot image.
/// </summary>
/// <remarks>
/// Only a medium start makes use of it; otherwise the system language wins, as usual.
///
/// The value may be absent altogether.
/// </remarks>
internal static class MediumLanguage
{
	public const string Key = @"SOFTWARE\ALRITRA\ALRITRA ValnoLio\SubProduct";
	public const string Value = "Language";

	// Resolved once, on first use.
	//i Returns <c>null</c> unless this is a medium start.
	public static string Culture => _culture.Value;

	/// <summary>
	/// Lazy is thread-safe by default, so the registry is read at most once. Outside the recovery
	/// environment the value is always null.
	/// </summary>
	private static readonly Lazy<string> _culture = new(() =>
		RecoveryEnvironment.AmIRecoveryEnvironment ? Read() : null);

	private static string Read()
	{
		try
		{
			// The 64-bit view is opened so that a 32-bit process reads the same key and is not
			// redirected.
			using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using RegistryKey key = hklm.OpenSubKey(Key);

			return Normalize(key?.GetValue(Value) as string);
		}
		catch (Exception)
		{
			// Any failure, such as a missing hive or denied access, counts as an absent value.
			return null;
		}
	}

	// Returns the value if - and only if - it names a culture this UI can really use.
	//i The invariant culture is no culture at all.
	internal static string Normalize(string value)
	{
		// Null, empty or whitespace-only input yields null.
		string culture = value?.Trim();
		if (string.IsNullOrEmpty(culture))
			return null;

		try
		{
			// With predefinedOnly, an unknown name throws CultureNotFoundException instead of
			// creating a custom culture; that exception is caught below.
			var info = CultureInfo.GetCultureInfo(culture, predefinedOnly: true);
			if (info.Equals(CultureInfo.InvariantCulture))
				return null;

			// The registry stores the culture as it was entered, this UI always uses its canonical name.
			return SettingsBase.ConvertLangCodeToCulture(info.Name) is { Length: > 0 } canonical ? canonical : null;
		}
		catch (CultureNotFoundException)
		{
		}

		return null;
	}
}
