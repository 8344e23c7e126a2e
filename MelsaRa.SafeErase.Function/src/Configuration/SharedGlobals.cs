using MelsaRa.Shared.Lib.Base.Online;

namespace MelsaRa.SafeErase.Function.Configuration
{
	/// <summary>Names and folders of SafeErase.</summary>
	public static class SharedGlobals
	{
		/// <summary>The help id of the page on how deleted data is recovered.</summary>
		public const int DiskRecoveryHelpId = 216;

		public static string ApplicationName => "MelsaRa SafeErase";

		/// <summary>The file name, without extension, of the bundled command-line utility.</summary>
		public static string CommandLineBaseName => "SafeEraseCmd";

		/// <summary>
		/// The edition the licence check of the program established. It stays "Trial" until the
		/// program's licence check sets it.
		/// </summary>
		public static string BaseApplicationEdition { get; set; } = "Trial";

		/// <summary>The folder of the user's settings.</summary>
		public static string SettingsFolder { get; set; } =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelsaRa", "SafeErase");

		public static string UserSettingsFile => Path.Combine(SettingsFolder, "UserSettings.xml");

		/// <summary>The folder the erase reports are saved to.</summary>
		public static string ReportFolder { get; set; } =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelsaRa", "SafeErase", "Reports");

		/// <summary>Opens the online page on how deleted data is recovered.</summary>
		public static void OpenDiskRecoveryPage() => GoID.OpenHelpID(DiskRecoveryHelpId);
	}
}
