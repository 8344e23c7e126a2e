using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.DiskCommander.LibEngine.Configuration
{
	public class AppStartUI : AppStart
	{
		/// <summary>
		/// A few parameters are used by MelsaRa.DiskCommander.
		/// </summary>
		public class Parameters
		{
			public bool RunApplicationInBackground { get; set; }
			public bool RegisterShellIntegration { get; set; }
			public bool UnregisterShellIntegration { get; set; }

			/// <summary>
			/// Name of the saved-analysis selection to load at start-up.
			/// Empty string means "not requested".
			/// </summary>
			public string ResumeTarget { get; set; } = "";

			/// <summary>
			/// Subfolder of <c>\AnalysisFiles</c> under which <see cref="ResumeTarget"/>
			/// is looked up (the tab header text – "Archived results" for the
			/// archived collections). Empty string stands for the regular
			/// (non-archived) collection. See <see cref="PARAMETER_RESUME_TAB"/>.
			/// </summary>
			public string ResumeTab { get; set; } = "";

			public string LangCode { get; set; } = "";
			public string ScanPath { get; set; } = "";

			/// <summary>
			/// Pre-fills the search box of the main window when the command
			/// line combines a selection (<see cref="ResumeTarget"/>) with a
			/// search term. Empty string leaves the search box untouched.
			/// </summary>
			public string SearchQuery { get; set; } = "";
			public string ExportPath { get; set; } = "";

			/// <summary>
			/// Which list <see cref="ExportPath"/> receives when the
			/// command line requests an export run. Meaningful only when
			/// <see cref="ExportPath"/> is non-empty.
			/// </summary>
			public CliReportKind ReportKind { get; set; }

			/// <summary>
			/// Row cap for the exported report; <c>0</c> means "not
			/// requested" and leaves the export engine's own default in
			/// place.
			/// </summary>
			public int TopCount { get; set; }

			/// <summary>
			/// Suppresses the startup message box shown when the config
			/// folder already existed and the migration had nothing to
			/// do. Intended for scripted / scheduled runs where a modal
			/// popup would hang the process; normal interactive runs
			/// keep the box so the user still gets to see where the
			/// config lives.
			/// </summary>
			public bool Silent { get; set; }
		}

		/// <summary>
		/// Launch the application silent, load all saved analysis folders and show it minimized in the task bar.
		/// Necessary for automatic backup.
		/// </summary>
		public const string PARAMETER_BACKGROUND = "/BACKGROUND";


		private const string PARAMETER_LANGUAGE = "/LANG:";
		/// <summary>
		/// Run an analysis immediately after showing the main window.
		/// Combines AppStart.PARAMETER_RUN (Scan) and AppStart.PARAMETER_SHOW.
		/// </summary>
		public const string PARAMETER_SCAN = "/SCAN:";

		/// <summary>
		/// Show the main window with the named saved-analysis selection
		/// already loaded; lookup targets the regular collection unless
		/// <see cref="PARAMETER_RESUME_TAB"/> points at an archived tab.
		/// No scan is started. Order-independent of <see cref="PARAMETER_SCAN"/>:
		/// when both are supplied the export runs on the resumed view.
		/// </summary>
		public const string PARAMETER_RESUME = "/RESUME:";

		/// <summary>
		/// Accompanies <see cref="PARAMETER_RESUME"/> and narrows the
		/// lookup to the saved-results tab named by the argument (the tab
		/// header text – "Archived results" for the archived collections).
		/// Absence keeps the lookup on the regular collection.
		/// </summary>
		public const string PARAMETER_RESUME_TAB = "/RESUMETAB:";

		/// <summary>
		/// Pre-fill the main window's search box with the given text when
		/// the command line also names a selection via
		/// <see cref="PARAMETER_RESUME"/>. Pairs with the resume-mode
		/// export of <see cref="PARAMETER_EXPORT"/> so the freshly-exported
		/// listing can be filtered and exported afterwards.
		/// </summary>
		public const string PARAMETER_SEARCH = "/SEARCH:";

		/// <summary>
		/// Register the Windows shell integration (the "Scan with ..."
		/// context-menu entry on the right-click menu) without starting
		/// the GUI. Intended for installers and setup scripts.
		/// </summary>
		public const string PARAMETER_REGISTER_SHELL = "/REGISTERSHELL";

		/// <summary>
		/// Counterpart of <see cref="PARAMETER_REGISTER_SHELL"/>: removes
		/// the shell integration, documented so scripts that own the
		/// registration (uninstallers) can drive the same code path.
		/// </summary>
		public const string PARAMETER_UNREGISTER_SHELL = "/UNREGISTERSHELL";

		/// <summary>
		/// Run the export and terminate without showing the main window.
		/// Without <see cref="PARAMETER_RESUME"/> the export scans the
		/// path supplied with <see cref="PARAMETER_SCAN"/>; combined with
		/// <see cref="PARAMETER_RESUME"/> it exports the already-loaded
		/// selection without scanning.
		/// </summary>
		public const string PARAMETER_EXPORT = "/EXPORT:";

		/// <summary>
		/// Chooses which list the export command writes. Recognized
		/// values: <c>files</c>, <c>folders</c>, <c>types</c>. An unknown
		/// value makes parsing fail so a scripted run fails loudly
		/// instead of silently exporting the wrong listing.
		/// </summary>
		public const string PARAMETER_REPORT = "/REPORT:";

		/// <summary>
		/// Cap the exported report at the first <c>N</c> rows (positive
		/// integer). Only meaningful alongside <see cref="PARAMETER_EXPORT"/>.
		/// </summary>
		public const string PARAMETER_TOP = "/TOP:";

		/// <summary>
		/// Counterpart of <see cref="PARAMETER_BACKGROUND"/> for
		/// start-up messages that would otherwise block a scripted
		/// run. Today the only one is the migration notice shown when
		/// the Disk-Commander config folder already existed and had
		/// nothing to migrate – interactive launches keep seeing it;
		/// scripted ones do not.
		/// </summary>
		public const string PARAMETER_SILENT = "/SILENT";
		
		public Parameters Param { get; set; } = new();

		/// <summary>
		/// Parses the start-up switches into Param. Returns false on an unknown switch or an
		/// invalid value but keeps going, so every valid switch is still applied. A null array
		/// throws; an empty array returns true with Param unchanged.
		/// </summary>
		public bool ParseParameters(string[] args)
		{
			if (args == null)
				throw new ArgumentNullException("args");
			bool retVal = true;
			if (args.Length >= 1)
			{
				foreach (string value in args)
				{
					// The upper-cased copy is used only by the language check below; every other
					// switch matches on the raw value.
					string value2 = value.ToUpperInvariant();
					if (AppStart.GetArgument(value, AppStartUI.PARAMETER_BACKGROUND))
					{
						Param.RunApplicationInBackground = true;
						continue;
					}
					// UNREGISTERSHELL is tested before REGISTERSHELL. Switches are matched by the
					// GetArgument helper, and this order keeps the longer name from being consumed
					// by the shorter one if that helper matches by substring.
					if (AppStart.GetArgument(value, AppStartUI.PARAMETER_UNREGISTER_SHELL))
					{
						Param.UnregisterShellIntegration = true;
						continue;
					}
					if (AppStart.GetArgument(value, AppStartUI.PARAMETER_REGISTER_SHELL))
					{
						Param.RegisterShellIntegration = true;
						continue;
					}
					if (AppStart.GetArgument(value, AppStartUI.PARAMETER_SILENT))
					{
						Param.Silent = true;
						continue;
					}
					if (AppStart.GetArgument(value, AppStartUI.PARAMETER_EXPORT))
					{
						string tmpStr = "";
						AppStart.GetArgument(value, AppStartUI.PARAMETER_EXPORT, ref tmpStr);
						// Surrounding whitespace and quotes are stripped, so /EXPORT:"C:\out.csv"
						// yields C:\out.csv. An empty path after stripping counts as a parse
						// failure.
						Param.ExportPath = tmpStr.Trim().Trim('"');
						if (string.IsNullOrEmpty(Param.ExportPath))
						{
							retVal = false;
						}
						continue;
					}
					if (AppStart.GetArgument(value, AppStartUI.PARAMETER_REPORT))
					{
						string tmpStr = "";
						AppStart.GetArgument(value, AppStartUI.PARAMETER_REPORT, ref tmpStr);
						// Comparison ignores case, so files, FILES and Files all match. Any other
						// value fails the parse and leaves ReportKind at its previous value.
						switch (tmpStr.Trim().Trim('"').ToUpperInvariant())
						{
							case "FILES":
								Param.ReportKind = CliReportKind.Files;
								break;
							case "FOLDERS":
								Param.ReportKind = CliReportKind.Folders;
								break;
							case "TYPES":
								Param.ReportKind = CliReportKind.Types;
								break;
							default:
								retVal = false;
								break;
						}
						continue;
					}
					if (AppStart.GetArgument(value, AppStartUI.PARAMETER_TOP))
					{
						string tmpStr = "";
						AppStart.GetArgument(value, AppStartUI.PARAMETER_TOP, ref tmpStr);
						// Only a positive integer is accepted, parsed with the invariant culture.
						// Zero, negatives and non-numbers fail the parse, which keeps TopCount at
						// 0, meaning "not requested".
						if (int.TryParse(tmpStr.Trim().Trim('"'), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int topCount) && topCount > 0)
						{
							Param.TopCount = topCount;
						}
						else
						{
							retVal = false;
						}
						continue;
					}
					if (AppStart.GetArgument(value, AppStartUI.PARAMETER_SCAN))
					{
						string tmpStr = "";
						AppStart.GetArgument(value, AppStartUI.PARAMETER_SCAN, ref tmpStr);
						Param.ScanPath = tmpStr.Trim().Trim('"');
						if (string.IsNullOrEmpty(Param.ScanPath))
						{
							retVal = false;
						}
						continue;
					}
					if (AppStart.GetArgument(value, AppStartUI.PARAMETER_SEARCH))
					{
						string tmpStr = "";
						AppStart.GetArgument(value, AppStartUI.PARAMETER_SEARCH, ref tmpStr);
						// An empty search term is accepted here, unlike the path switches, because
						// empty means "leave the search box untouched".
						Param.SearchQuery = tmpStr.Trim().Trim('"');
						continue;
					}
					// RESUMETAB is tested before RESUME, so /RESUMETAB: is not taken for /RESUME:
					// when matching by prefix.
					if (AppStart.GetArgument(value, AppStartUI.PARAMETER_RESUME_TAB))
					{
						string tmpStr = "";
						AppStart.GetArgument(value, AppStartUI.PARAMETER_RESUME_TAB, ref tmpStr);
						Param.ResumeTab = tmpStr.Trim().Trim('"');
						if (string.IsNullOrEmpty(Param.ResumeTab))
						{
							retVal = false;
						}
						continue;
					}
					if (AppStart.GetArgument(value, AppStartUI.PARAMETER_RESUME))
					{
						string tmpStr = "";
						AppStart.GetArgument(value, AppStartUI.PARAMETER_RESUME, ref tmpStr);
						Param.ResumeTarget = tmpStr.Trim().Trim('"');
						if (string.IsNullOrEmpty(Param.ResumeTarget))
						{
							retVal = false;
						}
						continue;
					}
					// The language switch is found anywhere in the upper-cased argument. Its value
					// is the text after the first colon, upper-cased; anything after a second
					// colon is dropped.
					if (value2.IndexOf(AppStartUI.PARAMETER_LANGUAGE, StringComparison.InvariantCultureIgnoreCase) >= 0)
					{
						string[] parameters = value2.Split(new char[1] { ':' });
						Param.LangCode = parameters[1];
						if (string.IsNullOrEmpty(Param.LangCode))
						{
							retVal = false;
						}
						continue;
					}
					// Any argument that matches no known switch fails the whole parse.
					retVal = false;
				}
			}
			return retVal;
		}
		/// <summary>
		/// Creates the start argument.
		/// </summary>
		public static string CreateStartArgument()
		{
			// Builds the argument string for a background launch, which contains only /BACKGROUND.
			return AppStart.AddParameter("", AppStartUI.PARAMETER_BACKGROUND);
		}
	}
}
