/*
 * Runs a wizard for finding and removing duplicate files, with CurrentStep moving between Scope,
 * Scanning, Review and CleanUp. A search either starts as a multi-place DuplicateSearchRun, whose
 * Ready event hands the collected node to StartScan, or goes straight to StartScan on an analysed
 * target. The analysis reports progress from its own thread through Report, which passes it to the
 * dispatcher. After a successful analysis BuildReviewData wraps each file that has copies in a
 * DuplicateGroupVM, the selection rule marks copies, and selection totals are recomputed in one
 * queued dispatcher pass. A review of another duplicate cache can be parked and brought back
 * whole, and clean-up builds a plan from marked copies, revalidates it off the UI thread, then
 * recycles, deletes, moves or hardlinks them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.FileSystem.Support;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels
{
	/// <summary>
	/// View model of the duplicates wizard page: scope, scan, review and
	/// clean-up of duplicate files.
	/// </summary>
	public class DuplicatesWizardVM : ObservableObject, IProgress<DuplicateScanProgress>
	{
		/// <summary>
		/// One converter instance shared by every view model; FormatBytesText is its only user
		/// here.
		/// </summary>
		private static readonly BytesConverter _bytesConverter = new();

		/// <summary>
		/// Never returns null: the full name wins, then Name, then an empty string, so a node with
		/// an empty FullName and Name "D:" yields "D:".
		/// </summary>
		internal static string PlaceName(FileObject place)
			=> !string.IsNullOrEmpty(place.FullName)
				? place.FullName
				: place.Name ?? string.Empty;

		private FileObject _targetFolder;

		#region Scope

		public DuplicatePlacesVM Places { get; } = new();

		public FileObject TargetFolder
		{
			get => _targetFolder;
			set
			{
				// Notifications go out before Places.Load, so the place list is reloaded for the
				// new target only after the scope properties have been announced.
				if (value != _targetFolder)
				{
					_targetFolder = value;
					RaisePropertyChanged();
					RaiseScopePropertiesChanged();
					Places.Load(value);
				}
			}
		}

		/// <summary>Asks the host to move the page to another node.</summary>
		public event Action<FileObject> RetargetRequested;
		public bool HasTarget => _targetFolder is not null;

		public string TargetName => _targetFolder?.Name ?? string.Empty;

		/// <summary>
		/// The checks run in a fixed order, so a remote folder reports remote even when it is
		/// analysed, and a folder with a scan scheduled reports analysing before its analysed flag
		/// is considered.
		/// </summary>
		public string TargetStatusText => _targetFolder is null
			? Resources.DuplicatesWizard_Scope_NoTarget
			: _targetFolder.IsRemote
				? Resources.DuplicatesWizard_Scope_TargetRemote
				: _targetFolder.IsScanRunningOrScheduled
					? Resources.DuplicatesWizard_Scope_TargetAnalyzing
					: _targetFolder.IsFolderAnalyzed
						? Resources.DuplicatesWizard_Scope_TargetAnalyzed
						: Resources.DuplicatesWizard_Scope_TargetNotAnalyzed;

		#region Search runs (multi-place)

		/// <summary>The multi-place search in flight, or null.</summary>
		public MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicateSearchRun PlacesRun => _placesRun;
		/// <summary>The place under analysis while a scan runs; null otherwise.</summary>
		public FileObject SearchPlace => _isScanRunning ? _searchPlace : null;
		/// <summary>
		/// Only published through SearchPlace while _isScanRunning is set; StartScan clears it in
		/// its finally block.
		/// </summary>
		private FileObject _searchPlace;
		/// <summary>The name of the searched scope, captured at scan start
		/// so the review screen shows it from the start.</summary>
		public string SearchedScopeName { get; private set; } = string.Empty;
		public bool HasSearchedScope => SearchedScopeName.Length > 0;

		/// <summary>Number of places the running search covers; 0 when idle.</summary>
		public int SearchedPlaceCount
		{
			get
			{
				// A pending multi-place run counts its own places; with no run and no analysis the
				// count is 0; during the analysis the scope attached to the searched node gives
				// the count, or 1 for a node without a scope. After a three-place run hands over
				// to StartScan, _placesRun is null and the scope of the collected node still
				// yields 3.
				var run = _placesRun;
				if (run is not null)
				{
					return run.Places.Count;
				}

				if (!_isScanRunning)
				{
					return 0;
				}

				return MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicateSearchScope.Of(_searchPlace)?.Places.Count ?? 1;
			}
		}

		/// <summary>
		/// Requires a local, live target that is neither analysed by this page nor busy with a scan
		/// of its own.
		/// </summary>
		public bool CanStartScan
			=> HasTarget
				&& TargetFolder?.IsRemote != true
				&& (TargetFolder?.IsLiveData ?? true)
				&& !_isScanRunning
				&& TargetFolder?.IsScanRunningOrScheduled != true;

		/// <summary>
		/// Raises the properties that read the target's scan flags, since those flags change
		/// outside this view model.
		/// </summary>
		public void NotifyScanStateChanged()
		{
			RaisePropertyChanged(nameof(CanStartScan));
			RaisePropertyChanged(nameof(TargetStatusText));
			// A finished (or cancelled) analysis may be one of the checked
			// places; its globally analysed count must become visible.
			Places.RefreshStates();
		}

		#endregion

		#region Places halt

		public string ExcludedFoldersText
		{
			get
			{
				// A missing exclusion list counts as zero excluded folders.
				var count = SharedConfig.UserSettings.ExcludedFileObjects?.Count ?? 0;
				return string.Format(
					Resources.DuplicatesWizard_Rules_ExcludedFolders,
					count.ToString("N0", CultureInfo.CurrentCulture));
			}
		}

		/// <summary>The size floor for the duplicate check, kept in the
		/// user settings.</summary>
		public long MinimumFileSizeInBytes
		{
			// No backing field: reads and writes go straight to the user settings, which keep the
			// value between sessions.
			get => SharedConfig.UserSettings.MinimumFileSizeForDuplicateCheckInBytes;
			set
			{
				if (SharedConfig.UserSettings.MinimumFileSizeForDuplicateCheckInBytes != value)
				{
					SharedConfig.UserSettings.MinimumFileSizeForDuplicateCheckInBytes = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Lists every property computed from _targetFolder, so a target change refreshes all of
		/// them at once.
		/// </summary>
		private void RaiseScopePropertiesChanged()
		{
			RaisePropertyChanged(nameof(HasTarget));
			RaisePropertyChanged(nameof(TargetName));
			RaisePropertyChanged(nameof(TargetStatusText));
			RaisePropertyChanged(nameof(CanStartScan));
			RaisePropertyChanged(nameof(ExcludedFoldersText));
		}

		#endregion

		#endregion

		#region State

		private DuplicatesPageState _currentStep;
		/// <summary>The wizard step the page shows.</summary>
		public DuplicatesPageState CurrentStep
		{
			get => _currentStep;
			private set
			{
				if (value != _currentStep)
				{
					_currentStep = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>Picks the step from the current data: resumes analysis,
		/// review or scope.</summary>
		public void SyncStepWithData()
		{
			// Under way without an analysis running means the discovery of a places run is still
			// pending, so the stage is forced back to FolderAnalysis before the Scanning step is
			// shown.
			if (IsUnderWay)
			{
				if (!_isScanRunning)
				{
					Stage = DuplicatesScanStage.FolderAnalysis;
				}

				CurrentStep = DuplicatesPageState.Scanning;
				return;
			}

			// With duplicates the review is refreshed in place where possible; without them the
			// current review is parked or dropped and the page falls back to Scope.
			if (_targetFolder?.HasDuplicates == true)
			{
				RefreshReviewData();
				CurrentStep = DuplicatesPageState.Review;
			}
			else
			{
				ClearReviewData();
				CurrentStep = DuplicatesPageState.Scope;
			}
		}

		/// <summary>
		/// Starts at CollectingCandidates, matching the stage StartScan sets for each analysis.
		/// </summary>
		private DuplicatesScanStage _stage = DuplicatesScanStage.CollectingCandidates;

		public DuplicatesScanStage Stage
		{
			get => _stage;
			private set
			{
				if (value != _stage)
				{
					_stage = value;
					RaisePropertyChanged();
				}
			}
		}

		// True while the analysis started by StartScan runs.
		private bool _isScanRunning;
		/// <summary>True during the multi-place search and the analysis
		/// that follows it.</summary>
		public bool IsUnderWay => _isScanRunning || _placesRun is not null;

		// The multi-place search in flight (the discovery Stop cancels an
		// already-started discovery at its next folder collected).
		private MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicateSearchRun _placesRun;
		/// <summary>
		/// Needs at least one checked place and no search or analysis in progress.
		/// </summary>
		public bool CanStartPlaces => Places.HasChecked && !IsUnderWay;

		/// <summary>One restore try per view model.</summary>
		private bool _restoreTried;

		/// <summary>Restores the last saved result once; false when there is
		/// none or a search is under way.</summary>
		public async System.Threading.Tasks.Task<bool> RestoreSavedAsync()
		{
			// The flag is set on both paths, so a call declined because a search was under way
			// also uses up the single restore try.
			if (_restoreTried || IsUnderWay || !DuplicateResultStore.HasSaved)
			{
				_restoreTried = true;
				return false;
			}

			_restoreTried = true;
			MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicateRestoreReport report = null;
			// The restore runs on the thread pool; the report comes back through the captured
			// local and is read after the await on the UI context.
			var root = await System.Threading.Tasks.Task.Run(
				() => DuplicateResultStore.Restore(out report));

			// IsUnderWay is checked again because a search may have started while the restore ran;
			// the restored root is then not shown.
			if (root is null || IsUnderWay)
			{
				return false;
			}

			// The host is asked to move to the restored root first; BuildReviewData then reads
			// _targetFolder, whatever the handler left there.
			RetargetRequested?.Invoke(root);
			var scope = MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicateSearchScope.Of(root);
			// Uses the same naming as SearchedName: the joined scope roots, or the root's own name
			// when it has no scope.
			SearchedScopeName = scope == null ? PlaceName(root)
				: string.Join(", ", scope.Places.Select(place => PlaceName(place.Root)));
			RestoreReport = report;

			DetailsView = DuplicatesDetailsView.Groups;
			BuildReviewData();
			CurrentStep = DuplicatesPageState.Review;
			RaiseSearchStateChanged();
			return true;
		}

		private MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicateRestoreReport _restoreReport;
		public MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicateRestoreReport RestoreReport
		{
			get => _restoreReport;
			private set
			{
				if (!ReferenceEquals(value, _restoreReport))
				{
					_restoreReport = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>Saves a result with duplicates in the background.</summary>
		private static void KeepForLater(FileObject place)
		{
			// The save task is not awaited, so the caller goes on at once and never sees the
			// outcome of Save.
			if (place?.HasDuplicates == true)
			{
				_ = System.Threading.Tasks.Task.Run(() => DuplicateResultStore.Save(place));
			}
		}

		/// <summary>
		/// Clears the run and announces both the run and the search state, so CanStartPlaces and
		/// IsUnderWay are re-read.
		/// </summary>
		private void EndPlacesRun()
		{
			_placesRun = null;
			RaisePropertyChanged(nameof(PlacesRun));
			RaiseSearchStateChanged();
		}

		// Raised whenever a search starts, ends or changes its state.
		public event EventHandler SearchStateChanged;
		public DuplicatesSearchOutcome LastOutcome { get; private set; } = DuplicatesSearchOutcome.None;
		/// <summary>
		/// Raises the computed flags before the event, so handlers of SearchStateChanged read
		/// current values.
		/// </summary>
		private void RaiseSearchStateChanged()
		{
			RaisePropertyChanged(nameof(IsUnderWay));
			RaisePropertyChanged(nameof(CanStartPlaces));
			SearchStateChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Ignored while a search or analysis runs, so the scanning screen cannot be left mid-run.
		/// </summary>
		public void GoToScope()
		{
			if (!IsUnderWay)
				CurrentStep = DuplicatesPageState.Scope;
		}

		/// <summary>Multi-place search: discovery under the host's control,
		/// then the one-collection analysis on the surviving scope.</summary>
		public void StartPlacesSearch(IReadOnlyList<DuplicatePlace> places = null)
		{
			// A caller-supplied list, such as the single root StartScan passes, skips the
			// re-analysis list of Places and does not save the checked places for next time.
			var explicitScope = places is not null;
			places ??= Places.SelectedPlaces();
			if (places.Count == 0 || IsUnderWay)
			{
				return;
			}

			// Only a search from the checked places passes the places that Places reports for
			// fresh analysis; an explicit scope passes an empty list.
			var checkedPlaces = explicitScope
				? (IReadOnlyList<FileObject>)System.Array.Empty<FileObject>()
				: Places.PlacesToAnalyseAgain();

			if (!explicitScope)
			{
				Places.KeepForNextTime();
			}

			var run = new MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicateSearchRun(
				MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicateSearchScope.Create(places), checkedPlaces);
			_placesRun = run;
			LastOutcome = DuplicatesSearchOutcome.None;
			// Each handler compares _placesRun with its own run, so events of a run replaced or
			// stopped earlier are ignored.
			run.Ready += collected =>
			{
				if (!ReferenceEquals(_placesRun, run))
				{
					return; // superseded: the Stop click came late
				}

				// The run is cleared before StartScan so IsUnderWay no longer reports the
				// discovery once the analysis takes over.
				_placesRun = null;
				RaisePropertyChanged(nameof(PlacesRun));
				RetargetRequested?.Invoke(collected.Node);
				StartScan(collected.Node);
			};
			// A scope that yields nothing to search ends as Failed and returns to the scope step.
			run.NothingToSearch += () =>
			{
				if (ReferenceEquals(_placesRun, run))
				{
					LastOutcome = DuplicatesSearchOutcome.Failed;
					EndPlacesRun();
					CurrentStep = DuplicatesPageState.Scope;
				}
			};
			// Stage and step are set before Start, and the handlers are attached before it, so no
			// event of the run can arrive before they exist.
			Stage = DuplicatesScanStage.FolderAnalysis;
			CurrentStep = DuplicatesPageState.Scanning;
			RaisePropertyChanged(nameof(PlacesRun));
			RaiseSearchStateChanged();
			run.Start();
		}

		/// <summary>
		/// Declared async void; every exception is caught below, logged, and turned into a Failed
		/// outcome on the scope step.
		/// </summary>
		public async void StartScan(FileObject place = null)
		{
			try
			{
				var target = place ?? TargetFolder;
				// A compared folder chosen for an earlier review is dropped when the analysis runs
				// on a node other than the current target.
				if (_comparedFolder is not null && !ReferenceEquals(target, TargetFolder))
				{
					_comparedFolder = null;
					RaisePropertyChanged(nameof(ComparedFolder));
				}

				// Declined calls still raise the search state so listeners re-read it, which
				// matters when Ready handed over a node that cannot be analysed.
				if (target is null || _isScanRunning || target.IsRemote
					|| !target.IsLiveData)
				{
					RaiseSearchStateChanged();
					return;
				}

				// Scope roots never analysed individually get the discovery
				// first (scope present = no spiral, untouched).
				if (!target.IsFolderAnalyzed && MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicateSearchScope.Of(target) == null)
				{
					StartPlacesSearch(new[] { new MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicatePlace(target, false) });
					return;
				}

				var target2 = target;

				// Captured before the analysis so the scanning and review screens show the scope
				// name from the start.
				SearchedScopeName = SearchedName(target2);

				RestoreReport = null;
				LastOutcome = DuplicatesSearchOutcome.None;
				_searchPlace = target2;
				_isScanRunning = true;
				RaisePropertyChanged(nameof(CanStartScan));
				RaisePropertyChanged(nameof(IsScanRunning));
				RaiseSearchStateChanged();
				// Stage, last reported phase and progress are reset together, so Report's
				// phase-edge test and the progress bar start fresh; SetProgress(default) gives 0 %
				// and an empty text.
				Stage = DuplicatesScanStage.CollectingCandidates;
				_lastReportedPhase = DuplicateScanPhase.CollectingCandidates;
				SetProgress(default);
				CurrentStep = DuplicatesPageState.Scanning;

				// Stored in _cancellation so CancelScan can reach the token while the analysis
				// runs.
				var cts = new CancellationTokenSource();
				_cancellation = cts;

				bool success;
				try
				{
					// This view model is passed as the IProgress sink, so the analysis reports
					// through Report.
					success = await target2.RunDuplicateScanAsync(cts.Token, this);
				}
				finally
				{
					// Runs even when the analysis throws; _cancellation is cleared before Dispose,
					// so CancelScan finds null instead of a disposed source.
					_cancellation = null;
					_isScanRunning = false;
					_searchPlace = null;
					cts.Dispose();
					RaisePropertyChanged(nameof(CanStartScan));
					RaisePropertyChanged(nameof(IsScanRunning));
				}

				// A false result counts as cancelled: the page returns to Scope without building a
				// review or saving.
				if (success)
				{
					DetailsView = DuplicatesDetailsView.Groups;
					BuildReviewData();
					CurrentStep = DuplicatesPageState.Review;
					KeepForLater(target2);
				}
				else
				{
					LastOutcome = DuplicatesSearchOutcome.Cancelled;
					CurrentStep = DuplicatesPageState.Scope;
				}
				RaiseSearchStateChanged();
				// Raised only on a normal finish; the catch path below does not raise it.
				ScanFinished?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"DuplicatesWizardVM.StartScan failed: {ex}");
				LastOutcome = DuplicatesSearchOutcome.Failed;
				CurrentStep = DuplicatesPageState.Scope;
				RaiseSearchStateChanged();
			}
		}

		public event EventHandler ScanFinished;

		public bool IsScanRunning => _isScanRunning;

		/// <summary>True when the place lies at or below a root of the
		/// analysed scope and that analysis found duplicates.</summary>
		public bool Covers(FileObject place)
		{
			// A place is covered only when the current target has duplicates and the place is a
			// root of its scope or lies below one.
			if (place is null)
			{
				return false;
			}

			if (_targetFolder?.HasDuplicates != true)
			{
				return false;
			}

			// Matching walks parent links by reference, so a place reached through another node
			// object with the same path does not match.
			return RootsOf(_targetFolder).Any(root => IsSameOrBelow(place, root));
		}

		/// <summary>Duplicate totals inside a covered place: groups, removable
		/// copies, their bytes and the bytes per group; null when the place
		/// is not covered.</summary>
		public (int GroupCount, long CopyCount, long Bytes, List<(FileObject File, long Bytes)> Groups)? TotalsOn(FileObject place)
		{
			// For each group the original is put first, then the count of in-place files skips
			// those OwnedLocations reports as owned. Example: original plus two copies, all three
			// below the place and none owned, gives inPlace 3, copies min(3, 2) = 2 and bytes
			// twice the size; with one file below the place, copies is 1.
			if (place is null || !Covers(place) || _targetFolder?.Duplicates is not { } duplicates)
			{
				return null;
			}

			var groupCount = 0;
			long copyCount = 0;
			long bytes = 0;
			var groups = new List<(FileObject File, long Bytes)>();
			for (var i = 0; i < duplicates.Count; i++)
			{
				var original = duplicates[i];
				var files = (original.DuplicatesOfThisFile?.ToList() ?? new List<FileObject>())
					.Prepend(original).ToList();
				var inPlace = files.Count(file => IsSameOrBelow(file, place)
					&& OwnedLocations.Of(file, _targetFolder) == OwnedLocation.None);
				// A group is counted when any of its files lies in the place, even when every such
				// file is owned and it adds no copies.
				if (files.Count >= 2 && files.Any(file => IsSameOrBelow(file, place)))
				{
					// Capped at files.Count - 1 because one file of each group has to stay.
					long copies = Math.Min(inPlace, files.Count - 1);
					groupCount++;
					copyCount += copies;
					bytes += original.Size * copies;
					groups.Add((original, original.Size * copies));
				}
			}

			return (groupCount, copyCount, bytes, groups);
		}

		/// <summary>
		/// A node with a search scope yields the roots of its places; any other node is its own
		/// single root.
		/// </summary>
		private static IEnumerable<FileObject> RootsOf(FileObject node)
		{
			var place = MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicateSearchScope.Of(node);
			return place?.Places.Select(p => p.Root) ?? new[] { node };
		}

		/// <summary>
		/// Walks up the parent chain by reference; the node itself counts, so a root is "below"
		/// itself.
		/// </summary>
		private static bool IsSameOrBelow(FileObject node, FileObject root)
		{
			for (var folder = node; folder is not null; folder = folder.Parent)
			{
				if (ReferenceEquals(folder, root))
				{
					return true;
				}
			}

			return false;
		}
		/// <summary>
		/// Joins the scope roots with ", ", so roots named "C:\A" and "D:\B" give "C:\A, D:\B"; a
		/// node without a scope gives its own name.
		/// </summary>
		internal static string SearchedName(FileObject node)
		{
			var place = MelsaRa.DiskCommander.WinApp.Logic.Duplicates.DuplicateSearchScope.Of(node);
			if (place == null)
			{
				return PlaceName(node);
			}

			return string.Join(", ", place.Places.Select(p => PlaceName(p.Root)));
		}

		/// <summary>Pending discovery: nothing was scanned yet, the walk is
		/// simply abandoned. Active run: cancel token, finish resolves.</summary>
		public void CancelScan()
		{
			// A pending discovery is stopped here and the page returns to Scope at once; during
			// the analysis only the token is cancelled and StartScan's completion sets the outcome
			// and step. With neither running, nothing happens.
			if (_placesRun is not null && !_isScanRunning)
			{
				_placesRun.Stop();
				LastOutcome = DuplicatesSearchOutcome.Cancelled;
				EndPlacesRun();
				CurrentStep = DuplicatesPageState.Scope;
			}
			else
			{
				_cancellation?.Cancel();
			}
		}
		/// <summary>
		/// Ignored while anything runs; otherwise clears the last outcome and shows the scope step.
		/// </summary>
		public void StartOver()
		{
			if (IsUnderWay)
			{
				return;
			}
			LastOutcome = DuplicatesSearchOutcome.None;
			CurrentStep = DuplicatesPageState.Scope;
			// LastOutcome's setter does not raise a change, so the reset is announced here.
			RaisePropertyChanged(nameof(LastOutcome));
		}

		#endregion
		#region Details (Selection)

		private DuplicatesDetailsView _detailsView;
		public DuplicatesDetailsView DetailsView
		{
			get => _detailsView;
			set
			{
				if (value != _detailsView)
				{
					_detailsView = value;
					// Returning to the groups view re-runs the keeper check of every group.
					if (value == DuplicatesDetailsView.Groups)
					{
						EnforceKeepers();
					}
					RaisePropertyChanged();
				}
			}
		}
		#endregion

		#region Review

		private DuplicateSelectionRule _selectionRule;
		public DuplicateSelectionRule SelectionRule
		{
			get => _selectionRule;
			set
			{
				if (value != _selectionRule)
				{
					// Only stores the rule; ApplySelectionRule has to run for the marks to follow
					// it.
					_selectionRule = value;
					RaisePropertyChanged();
				}
			}
		}

		private DuplicatesGroupSort _groupSort;
		public DuplicatesGroupSort GroupSort
		{
			get => _groupSort;
			set
			{
				if (value != _groupSort)
				{
					_groupSort = value;
					// Re-sorts first, then raises Groups so the bound list picks up the new order.
					SortGroups();
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// The duplicate cache the shown groups were built from; every comparison against it is by
		/// reference.
		/// </summary>
		private FileObjectCollection _reviewSource;
		private List<DuplicateGroupVM> _groups = new();
		public IReadOnlyList<DuplicateGroupVM> Groups => _groups;

		/// <summary>Shows the selection and publishes it as the shared one.</summary>
		private void ShowSelection(DuplicateSelection selection)
		{
			// The selection is also published through the static DuplicateSelection.Shown, so
			// other code sees the review's selection.
			Selection = selection;
			DuplicateSelection.Shown = selection;
		}

		internal DuplicateSelection Selection { get; private set; } = new DuplicateSelection();
		public int TotalGroupCount => _groups.Count;
		/// <summary>
		/// Totals are recomputed from the groups on every read, using each group's offered count
		/// and wasted bytes.
		/// </summary>
		public long TotalCopyCount => _groups.Sum(p => p.OfferedCount);
		public long TotalWastedBytes => _groups.Sum(p => p.WastedBytes);
		public int SelectedCopyCount { get; private set; }
		public long SelectedBytes { get; private set; }

		public string TopGroupsText
		{
			get
			{
				if (_groups.Count == 0)
				{
					return string.Empty;
				}

				// Takes the three groups with the most wasted bytes and joins them with " · ";
				// with five groups the two others are appended as a count through the "more"
				// format.
				var top = _groups.OrderByDescending(p => p.WastedBytes).Take(3)
					.Select(p => string.Format(Resources.DuplicatesWizard_Summary_TopGroup,
						p.Name, FormatBytesText(p.WastedBytes)));
				var text = string.Join(" · ", top);
				var more = _groups.Count - 3;
				if (more > 0)
				{
					text = string.Format(Resources.DuplicatesWizard_Summary_TopGroups_More,
						text, more.ToString("N0", CultureInfo.CurrentCulture));
				}

				return string.Format(Resources.DuplicatesWizard_Summary_LargestWins, text);
			}
		}

		/// <summary>Builds the review data for the analysed cache: a matching
		/// parked review comes back whole; otherwise the shown review is
		/// parked (other source) or detached, and the groups are rebuilt.</summary>
		public void BuildReviewData()
		{
			var duplicates = _targetFolder?.Duplicates;
			// A parked review for this very cache is restored whole, with its selection and
			// groups, and no rebuild follows.
			if (TakeParkedReview(duplicates))
			{
				return;
			}

			// A different, non-empty source is parked for a later return; otherwise the old groups
			// are detached because they are dropped.
			if (_reviewSource is not null && !ReferenceEquals(_reviewSource, duplicates) && _groups.Count > 0)
			{
				ParkReview();
			}
			else
			{
				foreach (var old in _groups)
				{
					old.Detach();
				}
			}

			// A fresh selection is published before the new groups are created, so no marks carry
			// over from the previous review.
			ShowSelection(new DuplicateSelection());

			var list = new List<DuplicateGroupVM>();
			if (duplicates != null)
			{
				foreach (var original in duplicates)
				{
					// Only originals with at least one copy become groups; null entries are
					// skipped.
					if (original?.DuplicatesOfThisFileCount > 0)
					{
						list.Add(new DuplicateGroupVM(this, original, _targetFolder));
					}
				}
			}

			_groups = list;
			_reviewSource = duplicates;
			// Groups are sorted before the rule marks copies, and the review properties are raised
			// last, after totals are queued.
			SortGroupsCore();
			ApplySelectionRule();
			RaiseReviewPropertiesChanged();
		}

		/// <summary>Clears the review when the folder yields no duplicates.</summary>
		private void ClearReviewData()
		{
			// Nothing is shown and nothing has to be parked, so the method returns without raising
			// changes.
			if (_groups.Count == 0 && _reviewSource is null)
			{
				return;
			}

			// A non-empty review of a known source is parked rather than discarded, so it can come
			// back when its cache is shown again.
			if (_reviewSource != null && _groups.Count > 0)
			{
				ParkReview();
			}
			else
			{
				foreach (var old in _groups)
				{
					old.Detach();
				}
				_groups = new List<DuplicateGroupVM>();
				_reviewSource = null;
			}
			ShowSelection(new DuplicateSelection());
			OnSelectionChanged();
			RaiseReviewPropertiesChanged();
		}

		/// <summary>Shelves the runtime review of the current source for a
		/// later return, with everything that makes it the live state
		/// (selection, placeholders, chosen ordering).</summary>
		private void ParkReview()
		{
			// There is a single parked slot: any review parked earlier is detached and dropped
			// before the current one takes its place.
			ReleaseParkedReview();
			_parked = (_reviewSource, _groups, _groupSort, Selection);
			_groups = new List<DuplicateGroupVM>();
			_reviewSource = null;
		}

		/// <summary>Back comes with the runtime state only: the same cache,
		/// the same number of groups — guards against a half-built source
		/// (removal in flight, undo refill) and a cache that was replaced.</summary>
		private bool TakeParkedReview(FileObjectCollection duplicates)
		{
			// The parked review is taken only for the same cache object, when that cache is not
			// already shown, and when its group count still equals the target's duplicate count.
			// Example: twelve parked groups against a target now reporting eleven duplicates fall
			// through to a full rebuild.
			if (_parked is not { } p || duplicates is null || !ReferenceEquals(p.source, duplicates)
				|| ReferenceEquals(_reviewSource, duplicates)
				|| p.groups.Count != (_targetFolder?.DuplicatesCount ?? 0))
			{
				return false;
			}

			_parked = null;

			// Another source shown in between gets torn down like an
			// ordinary rebuild would tear it down.
			if (_reviewSource != null && _groups.Count > 0)
			{
				// The review shown until now takes over the parked slot, so the two reviews are
				// swapped.
				_parked = (_reviewSource, _groups, _groupSort, Selection);
			}
			else
			{
				foreach (var old in _groups)
				{
					old.Detach();
				}
			}

			_groups = p.groups;
			_reviewSource = p.source;
			ShowSelection(p.selection);
			// The parked list is still in the order of the sort in force when it was parked, so it
			// is re-sorted only when that sort has changed.
			if (p.sort != _groupSort)
			{
				SortGroupsCore();
			}

			// Keepers are re-checked and totals recomputed because files may have changed while
			// the review was parked.
			EnforceKeepers();
			OnSelectionChanged();
			RaiseReviewPropertiesChanged();
			return true;
		}

		/// <summary>The cache of an analysis the page no longer follows must
		/// not keep a review parked — and a source showing it gets detached
		/// like any rebuild would (its placeholders leave the tree).</summary>
		internal void ForgetReviewOf(FileObjectCollection list)
		{
			// A parked review of this cache is detached and dropped; a shown one is torn down and
			// replaced by an empty review with a fresh selection.
			if (_parked is { } p && ReferenceEquals(p.source, list))
			{
				ReleaseParkedReview();
			}

			if (ReferenceEquals(_reviewSource, list))
			{
				foreach (var old in _groups)
				{
					old.Detach();
				}

				_groups = new List<DuplicateGroupVM>();
				_reviewSource = null;
				ShowSelection(new DuplicateSelection());
				OnSelectionChanged();
				RaiseReviewPropertiesChanged();
			}
		}

		/// <summary>Releases the children a parked review held back (file
		/// placeholders drop their subscriptions), without showing it.</summary>
		public void ReleaseParkedReview()
		{
			// Detaches each parked group and empties the slot; the shown review is left alone.
			if (_parked is { } p)
			{
				foreach (var old in p.groups)
				{
					old.Detach();
				}

				_parked = null;
			}
		}

		/// <summary>Refreshes computed numbers without replacing group or
		/// file objects (inline rename would otherwise lose focus).
		/// Replaces the review when the underlying analysis was rebuilt.</summary>
		public void RefreshReviewData()
		{
			// The same cache with the same group count keeps the existing group and file objects;
			// anything else rebuilds the review.
			if (!ReferenceEquals(_reviewSource, _targetFolder?.Duplicates)
				|| _groups.Count != (_targetFolder?.DuplicatesCount ?? 0))
			{
				BuildReviewData();
				return;
			}

			EnforceKeepers();
			OnSelectionChanged();
		}

		/// <summary>Applies the selection rule to all groups.</summary>
		public void ApplySelectionRule()
		{
			foreach (var group in _groups)
			{
				// Each group marks its copies by the rule, with the compared folder passed along
				// for the rules that use it.
				group.ApplyRule(_selectionRule, _comparedFolder);
			}
			OnSelectionChanged();
		}

		private FileObject _comparedFolder;

		/// <summary>The folder the selection rule compares copies with.</summary>
		public FileObject ComparedFolder
		{
			get => _comparedFolder;
			set
			{
				// Compared by reference; a new folder re-applies the rule unless it is Manual,
				// whose marks stay as the user set them.
				if (ReferenceEquals(value, _comparedFolder))
				{
					return;
				}

				_comparedFolder = value;
				RaisePropertyChanged();
				if (_selectionRule != DuplicateSelectionRule.Manual)
				{
					ApplySelectionRule();
				}
			}
		}

		/// <summary>
		/// Counts marked files whose parent is the compared folder, or for which IsChildOf reports
		/// the compared folder; 0 with no folder set.
		/// </summary>
		public int ComparedCopiesElsewhere => _comparedFolder is null ? 0
			: _groups.Sum(group => group.Files.Count(file => file.IsMarkedForRemoval
				&& (ReferenceEquals(file.FileObject.Parent, _comparedFolder)
					|| file.FileObject.IsChildOf(_comparedFolder))));

		/// <summary>
		/// Unmarks every group and switches the rule to Manual, so a later ComparedFolder change
		/// leaves the now-empty selection alone.
		/// </summary>
		public void ClearSelection()
		{
			foreach (var group in _groups)
			{
				group.ClearSelection();
			}

			SelectionRule = DuplicateSelectionRule.Manual;
			OnSelectionChanged();
		}
		private void EnforceKeepers()
		{
			foreach (var group in _groups)
			{
				group.EnforceKeeper();
			}
		}

		private void SortGroups()
		{
			SortGroupsCore();
			RaisePropertyChanged(nameof(Groups));
		}

		private void SortGroupsCore()
		{
			// Name sorts case-insensitively in the current culture; Copies sorts by file count,
			// ties by wasted bytes; any other value sorts by wasted bytes, largest first.
			_groups = _groupSort switch
			{
				DuplicatesGroupSort.Name => _groups.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
				DuplicatesGroupSort.Copies => _groups.OrderByDescending(p => p.FileCount).ThenByDescending(p => p.WastedBytes).ToList(),
				_ => _groups.OrderByDescending(p => p.WastedBytes).ToList(),
			};
		}

		/// <summary>Called whenever a selection mark changed.</summary>
		internal void OnSelectionChanged()
		{
			// Without a dispatcher, or while it shuts down, the totals are recomputed at once;
			// otherwise many mark changes in one pass lead to a single recompute at Background
			// priority.
			var dispatcher = System.Windows.Application.Current?.Dispatcher;
			if (dispatcher is null || dispatcher.HasShutdownStarted)
			{
				RecomputeSelectionTotals();
				return;
			}

			if (_selectionUpdateQueued)
			{
				return;
			}

			_selectionUpdateQueued = true;
			dispatcher.BeginInvoke(new Action(() =>
			{
				// The flag is cleared before recomputing, so a change made during the recompute
				// queues another pass.
				_selectionUpdateQueued = false;
				RecomputeSelectionTotals();
			}), DispatcherPriority.Background);
		}

		/// <summary>
		/// Sums the selected counts and bytes of all groups and raises both totals.
		/// </summary>
		private void RecomputeSelectionTotals()
		{
			var selectedCopyCount = 0;
			long selectedBytes = 0;
			foreach (var group in _groups)
			{
				selectedCopyCount += group.SelectedCount;
				selectedBytes += group.SelectedBytes;
			}

			SelectedCopyCount = selectedCopyCount;
			SelectedBytes = selectedBytes;
			RaisePropertyChanged(nameof(SelectedCopyCount));
			RaisePropertyChanged(nameof(SelectedBytes));
		}
		private bool _selectionUpdateQueued;

		private void RaiseReviewPropertiesChanged()
		{
			RaisePropertyChanged(nameof(Groups));
			RaisePropertyChanged(nameof(TotalGroupCount));
			RaisePropertyChanged(nameof(TotalCopyCount));
			RaisePropertyChanged(nameof(TotalWastedBytes));
			RaisePropertyChanged(nameof(TopGroupsText));
		}
		#endregion

		#region Clean Up

		private DuplicatesCleanUpAction _cleanUpAction;
		public DuplicatesCleanUpAction CleanUpAction
		{
			get => _cleanUpAction;
			set
			{
				if (value != _cleanUpAction)
				{
					_cleanUpAction = value;
					RaisePropertyChanged();
				}
			}
		}

		private DuplicatesCleanUpState _cleanUpState;
		public DuplicatesCleanUpState CleanUpState
		{
			get => _cleanUpState;
			private set
			{
				if (value != _cleanUpState)
				{
					_cleanUpState = value;
					RaisePropertyChanged();
				}
			}
		}

		private DuplicateCleanUpPlan _cleanUpPlan;
		public DuplicateCleanUpPlan CleanUpPlan => _cleanUpPlan;

		private DuplicateCleanUpResult _cleanUpResult;
		public DuplicateCleanUpResult CleanUpResult => _cleanUpResult;

		private bool _isCleanUpRunning;
		public bool IsCleanUpRunning => _isCleanUpRunning;

		public void GoToCleanUp()
		{
			// Only reachable from the review step and not while a clean-up runs.
			if (CurrentStep != DuplicatesPageState.Review || _isCleanUpRunning)
			{
				return;
			}

			var groups = new List<DuplicateCleanUpGroup>();
			foreach (var group in _groups)
			{
				// The keeper is the first file flagged as kept, or the group's first file; it is
				// left out of the removal list even if marked.
				var keeper = group.Files.FirstOrDefault(p => p.IsKept) ?? group.Files[0];
				var files = group.Files.Where(p => p.IsMarkedForRemoval && p != keeper)
					.Select(p => p.FileObject).ToList();
				if (files.Count > 0)
				{
					groups.Add(new DuplicateCleanUpGroup(keeper.FileObject, files));
				}
			}

			// With nothing marked the page stays on Review and no plan is built.
			if (groups.Count == 0)
			{
				return;
			}

			_cleanUpPlan = new DuplicateCleanUpPlan(groups);
			_cleanUpResult = null;
			// Every new plan starts with the recycle bin as the chosen action and clears the
			// previous result.
			CleanUpAction = DuplicatesCleanUpAction.RecycleBin;
			CleanUpState = DuplicatesCleanUpState.Choose;
			RaisePropertyChanged(nameof(CleanUpPlan));
			RaisePropertyChanged(nameof(CleanUpResult));
			CurrentStep = DuplicatesPageState.CleanUp;
		}

		public void BackToReview()
		{
			if (!_isCleanUpRunning)
			{
				CurrentStep = DuplicatesPageState.Review;
			}
		}

		public int MarkCleanUpPlan()
		{
			// Instead of acting, the plan's files go into the shared marked set; the plan and
			// selection are then cleared and the number of files added is returned, or 0 when the
			// call is declined.
			var plan = _cleanUpPlan;
			if (plan is null || _isCleanUpRunning || CurrentStep != DuplicatesPageState.CleanUp)
			{
				return 0;
			}

			var files = plan.GetAllFiles().ToList();
			MarkedSet.Instance.Add(files);
			_cleanUpPlan = null;
			_cleanUpResult = null;
			RaisePropertyChanged(nameof(CleanUpPlan));
			RaisePropertyChanged(nameof(CleanUpResult));
			ClearSelection();
			CurrentStep = DuplicatesPageState.Review;
			return files.Count;
		}

		/// <summary>
		/// Declared async void; failures end up in the result's Failures list instead of being
		/// thrown to the caller.
		/// </summary>
		public async void ExecuteCleanUp(string moveTargetFolder)
		{
			var plan = _cleanUpPlan;
			if (plan is null || _isCleanUpRunning || CurrentStep != DuplicatesPageState.CleanUp)
			{
				return;
			}

			_isCleanUpRunning = true;
			RaisePropertyChanged(nameof(IsCleanUpRunning));
			CleanUpState = DuplicatesCleanUpState.Running;

			var result = new DuplicateCleanUpResult();
			var changed = new List<string>();
			try
			{
				(plan, changed) = await Task.Run(() => plan.Revalidate());
				// An empty plan maps to null, so no case runs and the result stays empty;
				// MoveToFolder without a target folder also matches no case.
				switch (plan.FileCount == 0 ? null : (DuplicatesCleanUpAction?)_cleanUpAction)
				{
					case DuplicatesCleanUpAction.RecycleBin:
						FileOperations.Delete(plan.GetAllFiles());
						result = DuplicateCleanUpResult.Measure(plan);
						break;
					case DuplicatesCleanUpAction.DeletePermanently:
						FileOperations.DeletePermanently(plan.GetAllFiles());
						result = DuplicateCleanUpResult.Measure(plan);
						break;
					case DuplicatesCleanUpAction.MoveToFolder when !string.IsNullOrEmpty(moveTargetFolder):
						ShellFileOperation.Move(plan.GetAllFiles().Select(p => p.FullPath).ToList(), moveTargetFolder);
						result = DuplicateCleanUpResult.Measure(plan, moveTargetFolder);
						break;
					case DuplicatesCleanUpAction.ReplaceWithHardlinks:
						// Only the same-volume part of the plan is handed to the hardlink service,
						// which runs on the thread pool and produces the result itself.
						var linkable = plan.SameVolumeOnly();
						result = await Task.Run(() => DuplicateHardlinkService.ReplaceWithHardlinks(linkable));
						break;
				}
			}
			catch (Exception ex)
			{
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"DuplicatesWizardVM.ExecuteCleanUp failed: {ex}");
				// The failure is added to whatever result existed when the exception was thrown,
				// which may still be the fresh empty one.
				result.Failures.Add(string.Format(Resources.DuplicatesWizard_CleanUp_Failed, ex.Message));
			}
			finally
			{
				// The running flag is cleared even after an exception, so Back and Complete work
				// again.
				_isCleanUpRunning = false;
				RaisePropertyChanged(nameof(IsCleanUpRunning));
			}

			// If revalidation threw, changed is still the empty list created before the try, and
			// no change messages are added.
			foreach (var name in changed)
			{
				result.Failures.Add(string.Format(Resources.DuplicatesWizard_CleanUp_Changed, name));
			}

			_cleanUpResult = result;
			RaisePropertyChanged(nameof(CleanUpResult));
			// The state moves to Completed on every path, including after a failure.
			CleanUpState = DuplicatesCleanUpState.Completed;
		}

		public void CompleteCleanUp()
		{
			// The review is rebuilt from the data as it is now, the step follows the data (Review
			// or Scope), and a result with duplicates is saved again.
			if (_isCleanUpRunning)
			{
				return;
			}

			_cleanUpPlan = null;
			_cleanUpResult = null;
			DetailsView = DuplicatesDetailsView.Groups;
			BuildReviewData();
			SyncStepWithData();
			KeepForLater(_targetFolder);
		}

		#endregion

		#region Scan progress

		/// <summary>
		/// IProgress-Sink fuer den Analyse-Lauf (FileObject.RunDuplicateScanAsync):
		/// der Lauf meldet im eigenen Thread, die Anzeige wird ueber den
		/// Dispatcher aktualisiert.
		/// </summary>
		public void Report(DuplicateScanProgress value)
		{
			// Phase edges always pass; the rest is rate-limited.
			var phaseChanged = value.Phase != _lastReportedPhase;
			// Environment.TickCount counts milliseconds; the int subtraction keeps the difference
			// right across its wrap-around. Two reports 40 ms apart in the same phase drop the
			// second; a phase change always passes.
			var now = Environment.TickCount;
			if (!phaseChanged && now - _lastProgressTick < 100)
			{
				return;
			}

			// Both fields are written on the reporting thread, before the dispatcher runs the
			// update.
			_lastProgressTick = now;
			_lastReportedPhase = value.Phase;

			// Without a current Application the update is dropped; with one it is queued at
			// Background priority.
			Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
			{
				// Any phase besides the two named ones is shown as Completed.
				Stage = value.Phase switch
				{
					DuplicateScanPhase.CollectingCandidates => DuplicatesScanStage.CollectingCandidates,
					DuplicateScanPhase.ComparingContents => DuplicatesScanStage.ComparingContents,
					_ => DuplicatesScanStage.Completed,
				};
				SetProgress(value);
			}), DispatcherPriority.Background);
		}

		private void SetProgress(DuplicateScanProgress value)
		{
			// Example: 250 of 1,000 files gives 25 %; the value is capped at 100 and is 0 when the
			// round has no files.
			ProgressPercent = value.FilesInRound > 0
				? Math.Min(100, 100.0 * value.FilesDone / value.FilesInRound)
				: 0;
			// The hardlink check wins over round progress; round progress shows at least the
			// current round as the estimate, so round 4 with an estimate of 3 reads as round 4 of
			// 4; otherwise the text is empty.
			ScanProgressText = value.CheckingHardLinks && value.FilesInRound > 0
				? string.Format(CultureInfo.CurrentCulture,
					Resources.DuplicatesWizard_Scan_HardLinkProgress,
					value.FilesDone.ToString("N0", CultureInfo.CurrentCulture), value.FilesInRound.ToString("N0", CultureInfo.CurrentCulture))
				: value.Round > 0 && value.FilesInRound > 0
					? string.Format(CultureInfo.CurrentCulture, Resources.DuplicatesWizard_Scan_RoundProgress, value.Round, Math.Max(value.EstimatedRounds, value.Round),
						value.FilesDone.ToString("N0", CultureInfo.CurrentCulture), value.FilesInRound.ToString("N0", CultureInfo.CurrentCulture))
					: string.Empty;
		}
		/// <summary>
		/// Falls back to the plain number when the converter returns null or throws.
		/// </summary>
		internal static string FormatBytesText(long bytes)
		{
			try
			{
				return _bytesConverter.Convert(bytes, typeof(string), null, CultureInfo.CurrentCulture)?.ToString()
					?? bytes.ToString(CultureInfo.CurrentCulture);
			}
			catch
			{
				return bytes.ToString(CultureInfo.CurrentCulture);
			}
		}

		private double _progressPercent;
		public double ProgressPercent
		{
			get => _progressPercent;
			private set
			{
				if (value != _progressPercent)
				{
					_progressPercent = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Backing field of ScanProgressText.
		/// </summary>
		private string _bytesReadText = string.Empty;
		public string ScanProgressText
		{
			get => _bytesReadText;
			private set
			{
				if (value != _bytesReadText)
				{
					_bytesReadText = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// Written by Report on the reporting thread and reset by StartScan before each analysis.
		/// </summary>
		private int _lastProgressTick;
		private DuplicateScanPhase _lastReportedPhase;
		/// <summary>
		/// Non-null only while StartScan's analysis runs; CancelScan cancels through it.
		/// </summary>
		private CancellationTokenSource _cancellation;
		#endregion

		// Shelf for a review while another source is shown; released when
		// the page forgets that analysis.
		private (FileObjectCollection source, List<DuplicateGroupVM> groups,
			DuplicatesGroupSort sort, DuplicateSelection selection)? _parked;
	}
}
