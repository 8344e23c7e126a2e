using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.LibEngine.Engine;
using MelsaRa.Shared.Lib.Base.Settings;
using System.IO;
using System.Xml.Serialization;

namespace MelsaRa.DiskCommander.LibEngine.Configuration
{
	/// <summary>
	/// Persisted user preferences, serialized as XML under the root element Settings. Members
	/// marked XmlIgnore are rebuilt at run time or come only from the command line.
	/// </summary>
	[System.Serializable]
	[XmlRoot("Settings")]
	public class UserSettings : CommonSettings, IGeneralSettings, ILogSettings
	{

		// ------- Inherited settings ------

		/// <inheritdoc />
		bool ILogSettings.HasDiagnosticLog { get { return false; } }
		/// <inheritdoc />
		bool ILogSettings.DiagnosticLogEnabled { get { return false; } set { } }
		/// <inheritdoc />
		string? ILogSettings.DiagnosticLogLocation { get { return null; } }

		/// <summary>
		/// Shows changes in the File Change Log tab.
		/// </summary>
		public bool LogEnabled { get; set; }


		// ------- Other settings ------

		/// <summary>
		/// Nessary for error output to the file Error.log, if LogEnabled = true;
		/// 
		/// </summary>
		[XmlIgnore]
		public int LogLevel { get; set; } = 20;

		/// <summary>
		/// Is taken from the position of the main window.
		/// </summary>
		public string WindowPosition { get; set; }

		/// <summary>
		/// Width of the tree column.
		/// </summary>
		public double DiskCommanderTreeColumnWidth { get; set; }

		/// <summary>
		/// Saves the language for the interface.
		/// "en" (default), "de", "fr"
		/// </summary>
		public string Language { get; set; } = string.Empty;

		/// <summary>
		///	UI: File Browser, State: EMPTY, Dedupes:false, Big Files: false
		///	Args: AppViewMode: 0
		///
		/// UI: File Browser, State: No duplicates found , Dedupes:true, Big Files: false
		/// Args: AppViewMode: 1
		///
		/// UI: File Browser, State: Duplicates found , Dedupes:true, Big Files: false
		/// Args: AppViewMode: 2
		///
		/// UI: Big Files, State: EMPTY, Dedupes:true, Big Files: false
		/// Args: AppViewMode: 3
		///
		/// UI: Big Files, State: EMPTY, Dedupes:true, Big Files: true
		/// Args: AppViewMode: 4
		/// </summary>
		public SettingsBase.AppViewModeEnum AppViewMode { get; set; }

		/// <summary>
		/// This is the lower bar for the view in selecting duplicates.
		/// </summary>
		public long MinimumFileSizeForDuplicateCheckInBytes { get; set; }

		/// <summary>
		/// If set to <c>true</c> the duplicate detector will only report duplicates if an
		/// occurrence lives under the same <c>DriveInfo.RootDirectory.FullName</c> prefix as at
		/// least one other occurrence. Paths without a <c>DriveInfo.RootDirectory</c> (e.g. UNC
		/// root) are treated as one bucket.
		/// </summary>
		public bool DuplicatesOwnFilesOnly { get; set; }

		/// <summary>
		/// Show percentage of used space relative to parent.
		/// </summary>
		public bool ShowPercentageOfUsedSpaceRelativeToParent { get; set; }

		/// <summary>
		/// Specifies how the tree is sorted.
		/// </summary>
		public TreeSortCriterionEnum TreeSortCriterion { get; set; }

		/// <summary>
		/// Specifies if the items are sorted ascending or descending.
		/// </summary>
		public bool TreeSortDescending { get; set; }

		/// <summary>
		/// If set to true, the close application hint will not be shown anymore on startup.
		/// </summary>
		public bool DoNotShowCloseHint { get; set; }

		/// <summary>
		/// If set to true, the pro/upgrade offer will not be shown anymore on startup.
		/// </summary>
		public bool DoNotShowUpgradeOffer { get; set; }

		/// <summary>
		/// Remembers whether the pro/upgrade offer has already been shown to the user.
		/// Once set to true, the offer will not be shown again, regardless of the
		/// <see cref="DoNotShowUpgradeOffer"/> setting.
		/// </summary>
		public bool InstallerOfferShown { get; set; }

		/// <summary>
		/// UTC timestamp of the last time the common upgrade offer was shown to freemium
		/// (netsetup.version == 0) users. Used to rate-limit the offer's reappearance.
		/// </summary>
		public DateTime LastUpgradeOfferUtc { get; set; }

		/// <summary>
		/// If true, canceling an analysis does not require confirmation.
		/// </summary>
		public bool DoNotAskCancelAnalysis { get; set; }

		/// <summary>
		/// If set to true, the home page will not be shown anymore on startup.
		/// </summary>
		public bool DoNotShowHomePage { get; set; }

		/// <summary>
		/// Defines the startup behavior of the analysis process.
		/// null = ask the user via dialog
		/// true = start analysis automatically
		/// false = do not start analysis automatically
		/// </summary>
		public bool? AutoStartAnalysis { get; set; }

		/// <summary>
		/// If true, provides the file change log feature.
		/// </summary>
		public bool EnableFileChangeLog { get; set; }

		/// <summary>
		/// Remembers whether the user has the second (compare) explorer pane
		/// open, so toggling closes and reopens it on the same side.
		/// </summary>
		public bool ShowSplitView { get; set; }

		/// <summary>
		/// Remembers whether the left navigation rail is collapsed to its
		/// compact icon-only state. Defaults and older config files
		/// (where the element is missing) keep the rail expanded.
		/// </summary>
		public bool NavigationRailCollapsed { get; set; }

		/// <summary>
		/// Enables several preview features that are not completed or implemented yet.
		/// If set to false these features will not be shown.
		/// </summary>
		public bool EnablePreviewFeature { get; set; }

		/// <summary>
		/// If set to true DiskCommander will automatically save your last scan files and preload the previous scans on startup.
		/// </summary>
		public bool LoadedDrivesAutomaticSaveEnabled { get; set; } = false;


		// ------- After configuration loading systems -------

		/// <summary>
		/// Indicates whether virtual drives (subst-mounted drives) should be recognized.
		/// Resolved at startup from <see cref="LoadedDrivesAutomaticLoadEnabled"/> (user's
		/// stored preference) plus the <c>/LOADVIRTUALDRIVES</c> command-line override.
		/// </summary>
		public bool LoadVirtualDrives { get => LoadedDrivesEnabled &&
										(LoadedDrivesAutomaticLoadEnabled || LoadVirtualDrivesByUser); }

		/// <summary>
		/// Indicates whether virtual disk image files should be recognized.
		/// </summary>
		public bool LoadDiskImageFiles { get => LoadDiskImageFilesByUser; }

		/// <summary>
		/// Command line only flag (/LOADVIRTUALDRIVES). Combined with
		/// <see cref="LoadedDrivesAutomaticLoadEnabled"/> at load time.
		/// </summary>
		[XmlIgnore]
		public bool LoadVirtualDrivesByUser { get; set; } = false;

		/// <summary>
		/// Command line only flag (/DISKIMAGES...).
		/// </summary>
		[XmlIgnore]
		public bool LoadDiskImageFilesByUser { get; set; } = false;

		/// <summary>
		/// Current filter configuration.
		/// </summary>
		[XmlIgnore]
		public static Filter CurrentFilter { get; set; } = new Filter();

		/// <summary>
		/// Excluded files.
		/// </summary>
		public ExcludedFileObjectCollection ExcludedFileObjects { get; set; }

		/// <summary>
		/// Object holding file categories.
		/// </summary>
		public FileCategoryCollection FileCategories { get; set; }

		/// <summary>
		/// Show all file categories with file types in list.
		/// </summary>
		public bool ShowCategoriesWithFileTypes { get; set; } = true;

		/// <summary>
		/// When true, an explicit Scan of a resolvable drive letter or a UNC
		/// root opts into the drive manager's fast direct-child scan
		/// (direct-child sizes only, maximum one concurrent worker). When
		/// false, every scan uses the full drive enumeration. Hard-settable
		/// (OldTypeSimpleSetting) because it is the undo switch for a
		/// user-visible behavior change. Default: true.
		/// </summary>
		public bool OfferFastScanOnScan { get; set; } = true;

		/// <summary>
		/// Saved analysis files.
		/// </summary>
		public AnalysisFiles AnalysisFiles { get; set; } = new AnalysisFiles();

		/// <summary>
		/// Contains all saved drive analysis result file objects.
		/// </summary>
		public SavedResults SavedResults { get; set; } = new SavedResults();

		/// <summary>
		/// Contains all archived drive analysis result file objects.
		/// </summary>
		public SavedResults ArchivedResults { get; set; } = new SavedResults();

		/// <summary>
		/// Contains the names of the drives used in the last analysis.
		/// </summary>
		public RememberedDrives RememberedDrives { get; set; } = new RememberedDrives();

		/// <summary>
		/// Remote-storage connections (WebDAV, ...) that existing backup
		/// tools can mount as a Windows drive.
		/// </summary>
		public RemoteStorageConnections RemoteStorages { get; set; } = new RemoteStorageConnections();

		/// <summary>
		/// Saved filters.
		/// </summary>
		public FilterList FilterList { get; set; } = new FilterList();

		/// <summary>
		/// Virtual disk image files to be loaded.
		/// </summary>
		[XmlIgnore]
		public List<string> DiskImageFiles { get; set; } = new List<string>();

		/// <summary>
		/// Pinned folders to show on the start page.
		/// </summary>
		public List<string> PinnedFolders { get; set; } = new();

		/// <summary>
		/// Paths of the special (auto-generated) sidebar rows the user has unpinned.
		/// Persisted relative to the user profile via
		/// <see cref="LibEngine.Engine.SpecialFolders.Encode"/>. Lets a row the user
		/// dislikes stay out of the sidebar across restarts while remaining
		/// reachable through F7's bookmark / system / special-folders dialog.
		/// </summary>
		public List<string> UnpinnedSpecialFolders { get; set; } = new();

		/// <summary>
		/// Most recently opened folders. Used to show on the start page and limits need to be applied (see MaxHomeFolders).
		/// </summary>
		public List<string> RecentFolders { get; set; } = new List<string>();

		/// <summary>
		/// Maximum number of folders kept in <see cref="RecentFolders"/>.
		/// </summary>
		public int MaxHomeFolders { get; set; } = 5;

		/// <summary>
		/// Cached per-drive cloud-folder layout. Populated at application startup
		/// (async) and refreshed only when a drive reports unknown.
		/// </summary>
		public CloudFolders CloudFolders { get; set; } = new CloudFolders();

		/// <summary>
		/// Maximum number of filters.
		/// </summary>
		public long MaxFiltersCount { get; set; } = 10;

		/// <summary>
		/// Maximum number of largest items shown.
		/// </summary>
		public int MaxLargestItems { get; set; } = 1000;

		/// <summary>
		/// Max number of days to calculate the linear growth of used space.
		/// </summary>
		public long MaxDaysToExtrapolateStorageUsage { get; set; } = 90L;

		/// <summary>
		/// TreeMap specific settings; not persisted.
		/// </summary>
		[XmlIgnore]
		public TreeMapSettings TreeMapSettings { get; set; } = new TreeMapSettings();

		/// <summary>
		/// Determines the fill level of that drive where DiskCommander shows red warning triangle with red number.
		/// </summary>
		public double FillLevelForWarningInPercent { get; set; } = 85;

		/// <summary>
		/// The path to the file storing the GlobalConfig.
		/// </summary>
		public string GlobalConfigPath { get; set; } = null;

		/// <summary>
		/// Determines the fill level of that drive where DiskCommander shows red triangle with red exclamation.
		/// </summary>
		public double FillLevelForCriticalInPercent { get; set; } = 90.0;

		/// <summary>
		/// Duplicate search paths
		/// </summary>
		public List<string> DuplicateSearchPlaces { get; set; } = [];

		/// <summary>
		/// If true duplicates search will not find cloud files. Cloud files should be skip and will not be marked as duplicates for safety resons.
		/// </summary>
		public bool DuplicatesSkipCloudFiles { get; set; } = true;

		/// <summary>
		/// Window bounds of the duplicates dialog as "Left;Top;Width;Height" in DIPs
		/// relative to the virtual screen origin. Empty means "let WPF decide".
		/// </summary>
		public string DuplicatesWindowBounds { get; set; } = string.Empty;

		/// <summary>
		/// Secondary explorer pane: the folder it shows.
		/// </summary>
		public string SplitViewSecondaryPath { get; set; } = string.Empty;

		/// <summary>
		/// Secondary explorer pane: its width share of the split.
		/// </summary>
		public double SplitViewSecondaryShare { get; set; } = 1;

		/// <summary>
		/// Secondary explorer pane: the view mode (Details, LargeIcons, ...).
		/// </summary>
		public string SplitViewSecondaryViewMode { get; set; } = string.Empty;

		/// <summary>
		/// Maximum number of file change log items per entry.
		/// </summary>
		public long MaxFileChangeLogItems { get; set; } = 1000;

		/// <summary>
		/// Collapsible pane at the left of the main window: a tree of drive
		/// folders mirroring the path-selector combo, with a free placement
		/// that runs from the top icon bar down to the bottom row of the
		/// window. Default on – the navigation-rail toggle and the
		/// persisted value hide it again.
		/// </summary>
		public bool ShowNavigationPane { get; set; } = true;

		/// <summary>
		/// Show the toolbar of the main window.
		/// </summary>
		public bool ShowToolbar { get; set; } = true;

		/// <summary>
		/// Show preview thumbnails for images and videos in grid/icon views.
		/// </summary>
		public bool ShowThumbnailPreviews { get; set; } = true;

		/// <summary>
		/// When true, opening the explorer expands the tree layers on the way
		/// down the current path (and their pinned / recent sections) so the
		/// currently-selected folder is visible without manual scrolling.
		/// Default on. A click on a tree branch inhibits the follow for the
		/// current navigation only; the setting itself stays as configured.
		/// </summary>
		public bool ExpandTreeToCurrentFolder { get; set; } = true;

		/// <summary>
		/// The last chosen view in the explorer. Values: Details, SmallIcons,
		/// MediumIcons, LargeIcons.
		/// </summary>
		public string LastSelectedViewMode { get; set; } = "Details";

		/// <summary>
		/// Content font scaling: Regular (50) or Narrow (75).
		/// </summary>
		public string ContentFontScale { get; set; } = "Regular";

		/// <summary>
		/// Show drives which are removable, e.g. cd-roms etc.
		/// </summary>
		public bool ShowRemovableDrives { get; set; } = true;

		/// <summary>
		/// Hide drives which are not ready, e.g. detached usb media.
		/// </summary>
		public bool HideDrivesNotReady { get; set; } = true;

		/// <summary>
		/// Ask for user confirmation before deletion.
		/// </summary>
		public bool AskBeforeDeletion { get; set; } = true;

		/// <summary>
		/// Enables the loaded drives list.
		/// </summary>
		public bool LoadedDrivesEnabled { get; set; } = true;

		/// <summary>
		/// If set to true DiskCommander will automatically load your last scan files and preload previous scans on startup.
		/// </summary>
		public bool LoadedDrivesAutomaticLoadEnabled { get; set; } = true;

		/// <summary>
		/// Number of loaded drives to keep; defaults to 10.
		/// </summary>
		public int LoadedDrivesKeepCount { get; set; } = 10;

		/// <summary>
		/// Culture name derived from <see cref="Language"/>.
		/// </summary>
		public string LanguageCulture
		{
			// Computed from Language on every read, so it always follows the stored language code.
			get { return SettingsBase.ConvertLangCodeToCulture(Language); }
		}

		/// <summary>
		/// Tags this instance as the User settings type for the shared settings base.
		/// </summary>
		public UserSettings() : base(CommonSettings.SettingsTypeEnum.User)
		{
		}

		/// <summary>
		/// Creates a shallow copy of the settings.
		/// </summary>
		public object Clone()
		{
			// Shallow copy: lists, collections and nested settings objects are shared with the
			// original, so changing them through the clone also changes the source.
			return (UserSettings)MemberwiseClone();
		}

		/// <summary>
		/// Loads the user settings from the given file and remembers the loaded state.
		/// </summary>
		public static UserSettings Load(string filename)
		{
			// SaveState runs only when loading succeeded, recording the state as it was loaded. A
			// failed load returns null and records nothing.
			UserSettings settings = (UserSettings)SettingsBase.Load(typeof(UserSettings), filename);
			if (settings != null)
			{
				settings.SaveState();
			}
			return settings;
		}
	}

	internal static class UserSettingsEx
	{
		/// <summary>
		/// A null object gives null instead of XML. The serializer is built from the runtime type,
		/// so a derived instance is written with all its own members.
		/// </summary>
		internal static string SerializeObject<T>(this T toSerialize)
		{
			if (toSerialize == null)
			{
				return null;
			}
			XmlSerializer serializer = new XmlSerializer(toSerialize.GetType());
			using (StringWriter writer = new StringWriter())
			{
				serializer.Serialize(writer, toSerialize);
				return writer.ToString();
			}
		}

		/// <summary>
		/// Uses the static type T, not the runtime type. The string must be valid XML for T,
		/// otherwise the serializer throws.
		/// </summary>
		internal static T DeserializeObject<T>(this string toDeserialize)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(T));
			using (StringReader reader = new StringReader(toDeserialize))
			{
				return (T)serializer.Deserialize(reader);
			}
		}
	}
}
