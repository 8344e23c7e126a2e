using MelsaRa.SafeErase.Function.Core;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.SafeErase.Function.Configuration
{
	/// <summary>The settings and run mode SafeErase's program and engine share.</summary>
	public static class SharedConfig
	{
		private static readonly object SettingsLock = new object();
		private static UserSettings? _userSettings;

		/// <summary>The user's settings, read from <see cref="SharedGlobals.UserSettingsFile"/> on first use.</summary>
		public static UserSettings UserSettings
		{
			get
			{
				lock (SettingsLock)
				{
					return _userSettings ??= UserSettings.Load(SharedGlobals.UserSettingsFile);
				}
			}
		}

		/// <summary>
		/// Fortress mode: the program started from its own boot medium to erase a whole computer;
		/// set by the program at start.
		/// </summary>
		public static bool IsFortressMode { get; set; }

		/// <summary>The program runs as a tool of the ValnoLio boot environment; set by the program at start.</summary>
		public static bool IsValnoLio { get; set; }

		/// <summary>True in a Windows recovery or pre-installation environment.</summary>
		public static bool IsRecoveryEnvironment => RecoveryEnvironment.AmIRecoveryEnvironment;
	}

	/// <summary>SafeErase's user settings, kept as XML.</summary>
	[Serializable]
	[System.Xml.Serialization.XmlRoot("Settings")]
	public class UserSettings : BasicUserSettings
	{
		/// <summary>The method used unless the user picks another one.</summary>
		public EraseMethod StdMethod { get; set; } = EraseMethodInfo.Default;

		/// <summary>Flash media (SSD) get the Solid method in place of the chosen one.</summary>
		public bool SolidErase { get; set; } = true;

		/// <summary>A free-space erase overwrites the unallocated space of the volume.</summary>
		public bool EraseFreeSpace { get; set; } = true;

		/// <summary>A free-space erase also overwrites the unused tail of every file's last cluster.</summary>
		public bool EraseClusterTips { get; set; }

		/// <summary>A free-space erase also overwrites the unused file records (MFT) of the volume.</summary>
		public bool EraseMFT { get; set; }

		/// <summary>The drive list shows areas of a disk that no partition covers.</summary>
		public bool ShowUnpartitionedAreas { get; set; }

		/// <summary>Days after which the start page recommends erasing traces again; 0 or less for never.</summary>
		public int RecommendationIntervalDays { get; set; } = 30;

		/// <summary>The program closes itself after a run it was started for.</summary>
		public bool AutomaticClose { get; set; }

		private string _fileName = string.Empty;

		public override string GetConfigFilename() => _fileName;

		/// <summary>
		/// Reads the settings from the file, or gives the defaults when it is missing or unreadable.
		/// A method number that names no method falls back to the default one.
		/// </summary>
		public static UserSettings Load(string fileName)
		{
			var settings = SettingsBase.Load(typeof(UserSettings), fileName) as UserSettings ?? new UserSettings();
			settings._fileName = fileName;
			if (!EraseMethodInfo.IsDefined(settings.StdMethod))
			{
				settings.StdMethod = EraseMethodInfo.Default;
			}

			settings.SaveState();
			return settings;
		}
	}
}
