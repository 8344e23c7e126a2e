using System.Reflection;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using Microsoft.Win32;

namespace MelsaRa.DiskCommander.LibEngine.Configuration
{
	/// <summary>
	/// The configuration the whole application shares: the user and global settings, the folders
	/// the program keeps its files in, and how it runs (installed, portable, ValnoLio). The
	/// program calls <see cref="Load"/> first thing at start.
	/// </summary>
	public static class SharedConfig
	{
		private const string CompanyFolder = "MelsaRa";
		private const string ProductFolder = "DiskCommander";

		/// <summary>Where the installer records the installation folder (HKLM).</summary>
		private const string InstallKey = @"SOFTWARE\MelsaRa\DiskCommander";
		private const string InstallValue = "InstallPath";

		private static readonly Lazy<string> _installPath = new(ReadInstallPath);

		/// <summary>The user's settings; the defaults until <see cref="Load"/> has read the file.</summary>
		public static UserSettings UserSettings { get; set; } = new UserSettings();

		/// <summary>The machine-wide settings (licence, EULA, update check).</summary>
		public static GlobalSettings GlobalSettings { get; set; } = new GlobalSettings();

		/// <summary>Identifies the program for the single-instance check.</summary>
		public static readonly Guid SingleInstanceGuid = new Guid("e6042030-4f85-4b4a-8fb7-51820bcb928f");

		// ------- How the program runs -------

		/// <summary>
		/// Fortress mode: the program runs locked down from its own boot medium; set by the
		/// program at start.
		/// </summary>
		public static bool IsFortressMode { get; set; }

		/// <summary>The program runs inside the ValnoLio boot environment (Windows PE).</summary>
		public static bool IsValnoLio => RecoveryEnvironment.AmIRecoveryEnvironment;

		/// <summary>The program runs from the folder it was installed to.</summary>
		public static bool IsInstalled
		{
			get
			{
				string installPath = InstallPath;
				return installPath.Length > 0
					&& string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(installPath)),
						Path.TrimEndingDirectorySeparator(Path.GetFullPath(StartupPath)), StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>The program runs from somewhere else than its installation folder.</summary>
		public static bool IsRunningPortable => !IsInstalled;

		/// <inheritdoc cref="IsRunningPortable"/>
		public static bool IsPortable => IsRunningPortable;

		/// <summary>An installation of the program exists on this computer.</summary>
		public static bool IsPremiumInstalled => InstallPath.Length > 0 && Directory.Exists(InstallPath);

		/// <summary>Set by the licence check: the program runs as a trial.</summary>
		public static bool IsTrial { get; set; }

		/// <summary>Set by the licence check: the trial has run out.</summary>
		public static bool IsTrialExpired { get; set; }

		/// <summary>Disk images and backups can be loaded as drives; switched off by editions without them.</summary>
		public static bool EnableDiskImageSupport { get; set; } = true;

		/// <summary>The disk cleaner page is offered.</summary>
		public static bool EnableDiskCleaner { get; set; } = true;

		// ------- Folders and files -------

		/// <summary>The folder of the program's files.</summary>
		public static string StartupPath => AppContext.BaseDirectory;

		/// <summary>The installation folder recorded by the installer; empty when there is none.</summary>
		public static string InstallPath => _installPath.Value;

		/// <summary>The program's folder in the user's local application data.</summary>
		public static string LocalApplicationData =>
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), CompanyFolder, ProductFolder);

		/// <summary>The program's folder in the application data of all users.</summary>
		public static string CommonApplicationData =>
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), CompanyFolder, ProductFolder);

		/// <summary>Where downloads (tools, updates) are kept until they are installed.</summary>
		public static string DownloadPath => Path.Combine(LocalApplicationData, "Download");

		/// <summary>The log file.</summary>
		public static string LoggingFilenamePath => Path.Combine(LocalApplicationData, "DiskCommander.log");

		/// <summary>The user settings file.</summary>
		public static string ConfigFullPathFilename => UserSettings.GetConfigFilename();

		/// <summary>The folder of the user settings or of the global settings.</summary>
		public static string GetAppDataFolder(CommonSettings.SettingsTypeEnum settingsType)
		{
			return settingsType == CommonSettings.SettingsTypeEnum.Global ? CommonApplicationData : LocalApplicationData;
		}

		// ------- Chart fonts -------

		public static string DefaultFont => "Segoe UI";

		public static double DefaultFontSize => 12;

		public static double DefaultFontSizeCompact => 10;

		// ------- Loading -------

		/// <summary>
		/// Reads the global and the user settings. A missing file gives the defaults; a file that
		/// exists and cannot be read fails the load, so the program does not overwrite it. With
		/// <paramref name="resetUserSettings"/>, or when the global settings ask for it, the user
		/// settings start from the defaults.
		/// </summary>
		public static bool Load(bool resetUserSettings = false)
		{
			try
			{
				string globalFile = new GlobalSettings().GetConfigFilename();
				GlobalSettings global = GlobalSettings.Load(globalFile);
				if (global == null && File.Exists(globalFile))
				{
					return false;
				}
				GlobalSettings = global ?? new GlobalSettings();

				bool reset = resetUserSettings || GlobalSettings.ResetUserSettings;
				string userFile = new UserSettings().GetConfigFilename();
				UserSettings user = reset ? null : UserSettings.Load(userFile);
				if (user == null && !reset && File.Exists(userFile))
				{
					return false;
				}
				UserSettings = user ?? new UserSettings();
				if (reset)
				{
					Internals.Log?.Info("User settings reset to their defaults");
					GlobalSettings.ResetUserSettings = false;
				}

				if (UserSettings.FileCategories == null || UserSettings.FileCategories.Count == 0)
				{
					UserSettings.FileCategories = GetDefaultFileCategories();
				}
				else
				{
					UserSettings.FileCategories.MigrateLegacyCategories();
				}
				UserSettings.ExcludedFileObjects ??= GetDefaultExcludedFolders();
				return true;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
			{
				Internals.Log?.Error("SharedConfig.Load", ex);
				return false;
			}
		}

		/// <summary>The built-in file categories.</summary>
		public static FileCategoryCollection GetDefaultFileCategories()
		{
			var categories = new FileCategoryCollection();
			categories.SetInitialCategories();
			return categories;
		}

		/// <summary>No folder is excluded by default.</summary>
		public static ExcludedFileObjectCollection GetDefaultExcludedFolders()
		{
			return new ExcludedFileObjectCollection();
		}

		/// <summary>
		/// Sets a boolean setting from a check box: nothing happens for an undecided box or a
		/// missing settings object. Returns true when the value changed.
		/// </summary>
		public static bool UpdateSetting(bool? value, object settings, string propertyName)
		{
			if (value == null || settings == null)
			{
				return false;
			}
			PropertyInfo property = settings.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
			if (property == null || !property.CanWrite
				|| (property.PropertyType != typeof(bool) && property.PropertyType != typeof(bool?)))
			{
				throw new ArgumentException($"'{propertyName}' is no boolean setting of {settings.GetType().Name}", nameof(propertyName));
			}
			if (Equals(property.GetValue(settings), value.Value))
			{
				return false;
			}
			property.SetValue(settings, value.Value);
			return true;
		}

		// ------- Loaded analyses and disk images -------

		/// <summary>Adds a saved analysis to the ones loaded as drives, once.</summary>
		public static void AddNewAnalysisFile(string filename)
		{
			AddOnce(UserSettings.AnalysisFiles, filename);
		}

		/// <summary>Removes a saved analysis from the ones loaded as drives.</summary>
		public static void UnloadSnapshotFile(string filename)
		{
			UserSettings.AnalysisFiles?.RemoveAll(file => string.Equals(file, filename, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>Adds a disk image or backup file to the ones loaded as drives, once.</summary>
		public static void AddNewDiskImageFile(string filename)
		{
			AddOnce(UserSettings.DiskImageFiles, filename);
		}

		/// <summary>Removes a disk image or backup file from the ones loaded as drives.</summary>
		public static void UnloadDiskImageFile(string filename)
		{
			UserSettings.DiskImageFiles?.RemoveAll(file => string.Equals(file, filename, StringComparison.OrdinalIgnoreCase));
		}

		private static void AddOnce(List<string> files, string filename)
		{
			if (files != null && !string.IsNullOrEmpty(filename)
				&& !files.Exists(file => string.Equals(file, filename, StringComparison.OrdinalIgnoreCase)))
			{
				files.Add(filename);
			}
		}

		private static string ReadInstallPath()
		{
			if (!OperatingSystem.IsWindows())
			{
				return string.Empty;
			}
			try
			{
				using RegistryKey key = Registry.LocalMachine.OpenSubKey(InstallKey);
				return key?.GetValue(InstallValue) as string ?? string.Empty;
			}
			catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
			{
				return string.Empty;
			}
		}
	}
}
