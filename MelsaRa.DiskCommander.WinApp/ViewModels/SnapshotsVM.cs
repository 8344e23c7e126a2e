/*
 * Backs a snapshot-compare wizard. It lists analyzed drives, virtual folders and finished remote
 * analyses as snapshot entries, and lets the user pick a pair. It runs an AnalysisComparisonVM
 * over that pair, then shows a filterable review and writes a CSV or HTML report. CurrentStep
 * moves from Library to Comparing, then to Review and Report, and IsBusy blocks the other actions
 * while Comparing. For the length of a run, each compared tree is held with BeginReadAside and
 * recorded in _readForComparison. A tree is released with EndReadAside only when neither the
 * current pair nor the engine still holds it. Progress arrives on a worker thread through
 * IProgress and is posted to the dispatcher. Filtering runs on the thread pool, and a newer run
 * cancels and discards an older one.
 */
using Logging = MelsaRa.Shared.Lib.Base.Logging;
namespace MelsaRa.DiskCommander.WinApp.ViewModels
{
    using MelsaRa.DiskCommander.LibEngine.Configuration;
    using MelsaRa.DiskCommander.WinApp.Logic.Export;
    using MelsaRa.Shared.Lib.Base;
    using MelsaRa.Shared.Lib.UI.MVVM;

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Threading;
    using MelsaRa.DiskCommander.LibEngine.Engine;
    using MelsaRa.DiskCommander.WinApp.Main;

    /// <summary>
    /// The compare engine reports straight into this object, because it is passed as the progress
    /// sink; Report is therefore called off the UI thread.
    /// </summary>
    public class SnapshotsVM : ObservableObject, IProgress<ComparisonProgress>
    {
        #region ViewModel members

        /// <summary>
        /// The bound view of _entries; it is refilled only when its content or order differs, so
        /// retained rows and their selection survive a refresh.
        /// </summary>
        public ObservableCollection<SnapshotEntryVM> Entries { get; } = new ObservableCollection<SnapshotEntryVM>();

        /// <summary>
        /// One engine is reused for every comparison; it owns the statistics, item list and
        /// analysis names read by the review and report members, and GoToLibrary clears it.
        /// </summary>
        private readonly AnalysisComparisonVM _engine = new AnalysisComparisonVM();

        // VM-level holds on trees being diffed (BeginReadAside per tree); lasting holders (compare engine) veto cleanup.
        private readonly HashSet<FileObject> _readForComparison = new HashSet<FileObject>();

        // Multi-selection; the oldest picked snapshot is the base, the newest the changed one
        private readonly List<SnapshotEntryVM> _selection = new List<SnapshotEntryVM>();

        /// <summary>
        /// The working, display-ordered entry list that RefreshEntries rebuilds; Entries mirrors
        /// it.
        /// </summary>
        private readonly List<SnapshotEntryVM> _entries = new List<SnapshotEntryVM>();

        private string _progressText = string.Empty;

        public string HeadlineText { get; private set; } = string.Empty;

        public string SublineText { get; private set; } = string.Empty;

        public string AddedCountText { get; private set; } = string.Empty;

        public string AddedLabelText { get; private set; } = string.Empty;

        public string DeletedCountText { get; private set; } = string.Empty;

        public string DeletedLabelText { get; private set; } = string.Empty;

        public string ModifiedCountText { get; private set; } = string.Empty;
        
        public string ModifiedLabelText { get; private set; } = string.Empty;

        /// <summary>
        /// Never null: the SearchText setter maps null to empty, and ApplyFilterAsync trims it
        /// before matching.
        /// </summary>
        private string _searchText = string.Empty;

        private ObservableCollection<ComparisonItemVM> _filteredItems = new();

        private List<FolderGrowthVM> _topFolders = new();

        // Cancels the still-running comparison when a newer one is started
        private CancellationTokenSource? _compareCancellation;

        /// <summary>
        /// Source of the newest ApplyFilterAsync run only; cancelling it makes that run drop its
        /// result, and the run nulls this field when it ends if no newer run replaced it.
        /// </summary>
        private CancellationTokenSource? _filterCancellation;

        /// <summary>
        /// Starts completed, so StopCompareAsync has nothing to wait for before any comparison has
        /// been awaited.
        /// </summary>
        private Task _compareRun = Task.CompletedTask;

        private SnapshotCompareStep _currentStep = SnapshotCompareStep.Library;

        private SnapshotCompareStage _stage = SnapshotCompareStage.LoadOlder;

        private double _progressPercent;

        private bool _isProgressIndeterminate;

        // The last reported phase; a phase change always passes the progress throttle
        private ComparisonPhase _lastReportedPhase = ComparisonPhase.Completed;

        // Throttles IProgress reports: the engine reports per folder + per item, all marshaled through the dispatcher
        private int _lastProgressTick;

        private SnapshotCompareReviewMode _reviewMode = SnapshotCompareReviewMode.Summary;

        private SnapshotChangeFilter _filter = SnapshotChangeFilter.All;

        private SnapshotReportFormat _reportFormat = SnapshotReportFormat.Html;

        private SnapshotReportScope _reportScope = SnapshotReportScope.AllChanges;

        private string? _lastReportPath;

        private string? _reportError;

        private bool _isReportSaving;

        // Summed bytes on disk of the saved snapshot files
        private long _bytesOnDisk;

        #endregion

        #region constants

        /// <summary>
        /// Shown by FormatWhen, and so in OlderWhen/NewerWhen, when an analysis has no date.
        /// </summary>
        public const string UnknownValueText = "—";

        // Matches the "[21] " volume ID prefix tree roots are saved with
        private static readonly Regex VolumeIdPrefix = new Regex(@"^\[\d+\]\s*", RegexOptions.Compiled);

        #endregion

        #region UI properties

        /// <summary>
        /// IsBusy and every Can* flag derive from the step, so a change re-raises them together.
        /// </summary>
        public SnapshotCompareStep CurrentStep
        {
            get => _currentStep;

            private set
            {
                if (value != _currentStep)
                {
                    _currentStep = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(IsBusy));
                    RaiseCommandStates();
                }
            }
        }

        public bool IsBusy => _currentStep == SnapshotCompareStep.Comparing;

        public int EntryCount => _entries.Count;

        public IReadOnlyList<SnapshotEntryVM> Selection
        {
            get { return _selection; }
        }

        /// <summary>
        /// The earliest entry by OrderedSelection; null when nothing is selected.
        /// </summary>
        public SnapshotEntryVM Older
        {
            get { return OrderedSelection().FirstOrDefault(); }
        }

        /// <summary>
        /// The second entry by date order; null when fewer than two entries are selected, which
        /// also disables CanCompare.
        /// </summary>
        public SnapshotEntryVM Newer
        {
            get { return OrderedSelection().Skip(1).FirstOrDefault(); }
        }

        /// <summary>
        /// GroupKey is "REMOTE:" plus the connection id for remote analyses and the upper-cased
        /// clean name otherwise, so two snapshots of one drive never count as cross-drive.
        /// </summary>
        public bool IsCrossDrive
        {
            get
            {
                return Older != null && Newer != null
                                     && !string.Equals(Older.GroupKey, Newer.GroupKey, StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool CanOpen => _selection.Count == 1 && !IsBusy;

        public bool CanCompare => Older != null && Newer != null && !IsBusy;

        /// <summary>
        /// Enabled when at least one selected entry can be saved, not only when all of them can.
        /// </summary>
        public bool CanSaveSelection => !IsBusy && _selection.Any(p => p.CanSave);

        public bool CanRemoveSelection => !IsBusy && _selection.Any(p => p.CanRemove);

        public bool HasUnsavedSnapshots => _entries.Any(p => p.IsUnsaved);

        /// <summary>
        /// A picked pair wins over a single pick; with neither, the text falls back to the entry
        /// count and the summed file size from the last RefreshEntries.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (Older != null && Newer != null)
                {
                    return string.Format(CultureInfo.CurrentCulture, Properties.Resources.Snapshots_Status_Pair,
                        Older.WhenText, Newer.WhenText, Newer.DriveName);
                }

                if (_selection.Count == 1)
                {
                    return string.Format(CultureInfo.CurrentCulture, Properties.Resources.Snapshots_Status_One,
                        _selection[0].DriveName, _selection[0].WhenText);
                }

                var total = DuplicatesWizardVM.FormatBytesText(_bytesOnDisk);

                // The separate CountOne resource keeps singular wording for exactly one entry;
                // zero entries use the plural form.
                return _entries.Count == 1
                           ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Snapshots_Status_CountOne, total)
                           : string.Format(CultureInfo.CurrentCulture, Properties.Resources.Snapshots_Status_Count,
                               _entries.Count.ToString("N0", CultureInfo.CurrentCulture), total);
            }
        }

        /// <summary>
        /// Read from the shared settings on each get; it is re-raised with the command states, so
        /// it updates whenever the selection or step changes.
        /// </summary>
        public string RetentionText
        {
            get
            {
                if (!SharedConfig.UserSettings.LoadedDrivesAutomaticSaveEnabled)
                {
                    return Properties.Resources.Snapshots_Retention_Manual;
                }

                return string.Format(CultureInfo.CurrentCulture, Properties.Resources.Snapshots_Retention_Automatic,
                    SharedConfig.UserSettings.LoadedDrivesKeepCount.ToString("N0", CultureInfo.CurrentCulture));
            }
        }

        #endregion

        #region members

        /// <summary>
        /// Rebuilds the list from the current drives, reusing existing entry objects where it can
        /// so that selection and grid rows stay stable. Only analyzed or virtual roots are
        /// included. The bytes-on-disk total is measured again each time.
        /// </summary>
        public void RefreshEntries()
        {
            var previous = _entries.ToList();

            var entries = new List<SnapshotEntryVM>();

            // Remote connections are only offered once their analysis has completed; without a
            // populated remote group no network entries are added.
            var networkFolders = FileObject.RemoteStoragesGroup?.HasChildren ?? false
                                     ? FileObject.RemoteStoragesGroup.Children
                                                 .Where(p => p.IsRemoteConnection && p.IsFolderAnalyzed).ToList()
                                     : Enumerable.Empty<FileObject>();

            foreach (var drive in FileObject.AllDrives.ToList().Concat(networkFolders))
            {
                // Virtual folders appear alongside real drives without needing a scan;
                // remote analyses additionally require a completed analysis.
                if (!drive.IsFolderAnalyzed && !drive.IsVirtual)
                {
                    continue;
                }

                // An entry is reused only for the same FileObject instance with an unchanged
                // analysis stamp; a rescanned drive gets a fresh entry, which the RemoveAll below
                // then drops from the selection.
                var entry = previous.FirstOrDefault(p => ReferenceEquals(p.Source, drive) && p.Created == drive.AnalysisCreated);

                entry?.RefreshTotals();

                entries.Add(entry ?? CreateEntry(drive));
            }

            _entries.Clear();
            // _entries is replaced before the comparison below, so Entries is compared against the
            // new order.
            _entries.AddRange(OrderForDisplay(entries));

            // Same retained entries + same analysis stamp must not clear/refill the grid
            if (!Entries.SequenceEqual(_entries))
            {
                Entries.Clear();
                foreach (var entry in _entries)
                {
                    Entries.Add(entry);
                }
            }

            // Drop stale selection (a drive vanished or its analysis got newer)
            _selection.RemoveAll(p => !_entries.Contains(p));

            // Measured after _entries is final, so StatusText reflects exactly the listed entries.
            _bytesOnDisk = MeasureBytesOnDisk(_entries);

            RaisePropertyChanged(nameof(EntryCount));
            RaisePropertyChanged(nameof(HasUnsavedSnapshots));
            // Raised even when nothing changed, because entry totals and the bytes figure may have
            // moved.
            RaiseSelectionChanged();
        }

        // The drive matching the selected file manager tree first, then A-Z; newest first within a drive
        private static IEnumerable<SnapshotEntryVM> OrderForDisplay(IEnumerable<SnapshotEntryVM> entries)
        {
            // The key is built in the same upper-case, prefix-free form that CreateEntry uses for
            // local drives, so the group of the drive open in the file manager sorts first.
            var selectedVolume = MainWindow.Instance?.DiskCommanderContent?.SelectedFolder?.GetVolume;
            var preferredKey = selectedVolume != null ? CleanDriveName(selectedVolume.Name).ToUpperInvariant() : null;

            // For example, with D: selected in the file manager and snapshots of C: and D:, the D:
            // group comes first and then C:. Inside each group the newest snapshot is listed
            // first, and undated ones sort last because they become DateTime.MinValue.
            return entries.GroupBy(p => p.GroupKey)
                          .OrderBy(g => g.Key == preferredKey ? 0 : 1)
                          .ThenBy(g => g.First().DriveName, StringComparer.CurrentCultureIgnoreCase)
                          .SelectMany(g => g.OrderByDescending(p => p.Created ?? DateTime.MinValue));
        }

        // Sums each saved snapshot file's bytes on disk (empty ones included); missing or unreadable files count zero.
        private static long MeasureBytesOnDisk(IEnumerable<SnapshotEntryVM> entries)
        {
            long total = 0;

            foreach (var entry in entries)
            {
                if (string.IsNullOrEmpty(entry.FilePath))
                {
                    continue;
                }

                // Any exception while reading file info is logged at debug level and that file
                // adds nothing, so one bad path does not stop the sum.
                try
                {
                    var info = new FileInfo(entry.FilePath);

                    if (info.Exists)
                    {
                        total += info.Length;
                    }
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Debug(
                        "Snapshots: cannot measure {0} ({1})", entry.FilePath ?? string.Empty, ex.Message);
                }
            }

            return total;
        }

        /// <summary>
        /// Virtual roots are marked as file-based snapshots and all others as live. The group key
        /// decides which entries OrderForDisplay groups together and what IsCrossDrive compares.
        /// </summary>
        private static SnapshotEntryVM CreateEntry(FileObject drive)
        {
            var driveName = CleanDriveName(drive.Name);
            var origin = drive.IsVirtual ? SnapshotOrigin.File : SnapshotOrigin.Live;

            // Network shares group by their remote connection id
            var remoteConnectionId = RemoteConnectionIdOf(drive);

            // The "N" format writes the Guid as 32 hex digits without dashes; a local root such as
            // "[3] c:" gets the key "C:" and the display name "c:".
            return remoteConnectionId is { } id
                ? new SnapshotEntryVM(drive, "REMOTE:" + id.ToString("N"), driveName, origin)
                : new SnapshotEntryVM(drive, driveName.ToUpperInvariant(), driveName, origin);
        }

        // The connection an analysis was scanned from, else the one stored with the snapshot.
        private static Guid? RemoteConnectionIdOf(FileObject drive)
        {
            // A live remote analysis carries its connection in AbstractObject; a loaded snapshot
            // falls back to the id stored with it, and is null for local drives.
            if (drive.AbstractObject is MelsaRa.Shared.FileSystem.RemoteConnection connection)
            {
                return connection.Id;
            }

            return drive.RemoteSnapshotConnectionId;
        }

        private static string CleanDriveName(string? name)
        {
            // Null names become empty, so callers never need a null check.
            return VolumeIdPrefix.Replace(name ?? string.Empty, string.Empty).Trim();
        }

        /// <summary>
        /// The order of the given sequence is kept, and OrderedSelection uses it as the tie-break
        /// for equal dates.
        /// </summary>
        public void SetSelection(IEnumerable<SnapshotEntryVM> selected)
        {
            _selection.Clear();
            _selection.AddRange(selected);

            RaiseSelectionChanged();
        }

        // Oldest first; snapshots without a date go last, ties keep the selection order
        private IEnumerable<SnapshotEntryVM> OrderedSelection()
        {
            // The index is captured before sorting so that equal dates keep their pick order; for
            // example, two undated picks both map to DateTime.MaxValue and stay in the order
            // given.
            return _selection.Select((entry, index) => (Entry: entry, Index: index))
                              .OrderBy(p => p.Entry.Created ?? DateTime.MaxValue)
                              .ThenBy(p => p.Index)
                              .Select(p => p.Entry);
        }

        /// <summary>
        /// Older, Newer and IsCrossDrive are computed on each get, so every selection change must
        /// re-raise them along with the command states.
        /// </summary>
        private void RaiseSelectionChanged()
        {
            RaisePropertyChanged(nameof(Older));
            RaisePropertyChanged(nameof(Newer));
            RaisePropertyChanged(nameof(IsCrossDrive));
            RaiseCommandStates();
        }

        private void RaiseCommandStates()
        {
            RaisePropertyChanged(nameof(CanOpen));
            RaisePropertyChanged(nameof(CanCompare));
            RaisePropertyChanged(nameof(CanSaveSelection));
            RaisePropertyChanged(nameof(CanRemoveSelection));
            RaisePropertyChanged(nameof(StatusText));
            RaisePropertyChanged(nameof(RetentionText));
        }

        /// <summary>
        /// A scan start or finish can change which drives are analyzed and their analysis stamps,
        /// so the whole list is rebuilt.
        /// </summary>
        public void NotifyScanStateChanged()
        {
            RefreshEntries();
        }

        #endregion

        #region comparison

        /// <summary>
        /// Stage, ProgressPercent, IsProgressIndeterminate and ProgressText are written only on the
        /// UI thread, by CompareSelectionAsync or by the dispatched callback in Report.
        /// </summary>
        public SnapshotCompareStage Stage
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

        public bool IsProgressIndeterminate
        {
            get => _isProgressIndeterminate;
            private set
            {
                if (value != _isProgressIndeterminate)
                {
                    _isProgressIndeterminate = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string ProgressText
        {
            get => _progressText;
            private set
            {
                if (value != _progressText)
                {
                    _progressText = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string OlderName => _engine.Analysis1Name;

        public string NewerName => _engine.Analysis2Name;

        public string OlderWhen => FormatWhen(_engine.Analysis1Date);

        public string NewerWhen => FormatWhen(_engine.Analysis2Date);

        /// <summary>
        /// For example, a newer analysis named "[21] C:" with no date gives "C: · —".
        /// </summary>
        public string OlderDisplayName => CleanDriveName(OlderName) + " · " + OlderWhen;

        public string NewerDisplayName => CleanDriveName(NewerName) + " · " + NewerWhen;

        /// <summary>
        /// The async method runs synchronously up to its first await. If it returns early, because
        /// no pair is selected or a run is already busy, the task is already complete and the
        /// stored run stays as before.
        /// </summary>
        public void StartCompare()
        {
            // Fire-and-forget with a stored task, so StopCompareAsync can wait for the run.
            var task = CompareSelectionAsync();

            if (!task.IsCompleted)
            {
                _compareRun = task;
            }
        }

        /// <summary>
        /// Holds both trees and runs the engine with this object as progress sink. On success it
        /// builds the review data, waits for the first filter pass and moves to Review. On cancel
        /// or failure it returns to the Library step.
        /// </summary>
        private async Task CompareSelectionAsync()
        {
            try
            {
            var older = Older;
            var newer = Newer;

            // The IsBusy check keeps a second click from starting an overlapping run on the same
            // engine.
            if (older == null || newer == null || IsBusy)
            {
                return;
            }

            // Release trees of a previous pair before holding this pair's trees.
            ReleaseTreesReadForComparison(older.Source, newer.Source);

            // A tree already in the set is not held a second time, so each hold is matched by
            // exactly one EndReadAside later.
            NoteReadForComparison(older.Source);
            NoteReadForComparison(newer.Source);

            // The engine's names and dates change with these assignments, so the name properties
            // are re-raised right away for the progress page.
            _engine.Analysis1 = older.Source;
            _engine.Analysis2 = newer.Source;
            RaiseNamesChanged();

            Stage = SnapshotCompareStage.LoadOlder;
            // Resetting to Completed makes the first LoadOlder report differ from the last phase,
            // so it passes the throttle.
            _lastReportedPhase = ComparisonPhase.Completed;
            // With total 0, SetProgress gives an indeterminate bar at 0% with no text until the
            // engine reports counts.
            SetProgress(0, 0, true);
            // Set before the await, so IsBusy is true and all commands are disabled while the
            // engine runs.
            CurrentStep = SnapshotCompareStep.Comparing;
            // The field is cleared in the finally before this source is disposed at the end of the
            // method, so CancelCompare never reaches a disposed source.
            using var cancellation = new CancellationTokenSource();
            _compareCancellation = cancellation;

            Boolean completed;

            try
            {
                completed = await _engine.CompareAnalysesAsync(this, cancellation.Token);
            }
            finally
            {
                _compareCancellation = null;
            }

            // A false result is handled as a cancelled run: the pair is not kept, and all holds
            // the engine does not veto are released.
            if (!completed)
            {
                // Cancelled: fall back to the library with no comparison shown
                CurrentStep = SnapshotCompareStep.Library;
                ReleaseTreesReadForComparison();
                return;
            }

            // Releases leftovers of earlier pairs while keeping this pair's holds; trees still
            // held by the engine are skipped in any case.
            ReleaseTreesReadForComparison(older.Source, newer.Source);

            Stage = SnapshotCompareStage.Completed;
            // Setting the fields directly skips the setters' own ApplyFilterAsync calls, so only
            // the awaited run below fills the list.
            _filter = SnapshotChangeFilter.All;
            _searchText = string.Empty;
            RaisePropertyChanged(nameof(Filter));
            RaisePropertyChanged(nameof(SearchText));
            ReviewMode = SnapshotCompareReviewMode.Summary;
            _lastReportPath = null;
            _reportError = null;
            // Statistics must be turned into texts before the Review page is shown.
            BuildReviewData();
            // Awaited so the Review page opens with a filled list rather than an empty one.
            await ApplyFilterAsync();
            // Wizard: the review is a page of its own
            CurrentStep = SnapshotCompareStep.Review;
            }
            catch (Exception ex)
            {
                // Any failure, including in building the review, returns to the library and drops
                // every hold the engine does not still vet.
                Logging.Internals.Log?.Error("Comparing two snapshots failed", ex);
                CurrentStep = SnapshotCompareStep.Library;
                ReleaseTreesReadForComparison();
            }
        }

        /// <summary>
        /// Contains is checked first, so BeginReadAside is not called again for a held tree. A
        /// false return takes no hold, so the tree is not recorded and never gets EndReadAside.
        /// </summary>
        private void NoteReadForComparison(FileObject snapshot)
        {
            if (!_readForComparison.Contains(snapshot) && snapshot.BeginReadAside())
            {
                _readForComparison.Add(snapshot);
            }
        }

        /// <summary>
        /// The set is copied before removal because it is changed while iterating. With no
        /// arguments, every tree not held by the engine is released.
        /// </summary>
        private void ReleaseTreesReadForComparison(params FileObject[] keep)
        {
            foreach (var tree in _readForComparison.ToList())
            {
                if (keep.Contains(tree) || _engine.Holds(tree))
                {
                    continue;
                }

                _readForComparison.Remove(tree);
                tree.EndReadAside();
            }
        }

        /// <summary>
        /// Does nothing when no comparison is running, because the field is null then.
        /// </summary>
        public void CancelCompare()
        {
            _compareCancellation?.Cancel();
        }

        // Cancel and wait for the run to settle: callers must sequence after the engine's reads,
        // not merely after the cancel request.
        public Task StopCompareAsync()
        {
            CancelCompare();

            // The task may already be complete; awaiting it waits for the engine's reads to end
            // rather than only for the cancel request.
            return _compareRun;
        }

        // Worker thread: updates post to the UI thread.
        void IProgress<ComparisonProgress>.Report(ComparisonProgress value)
        {
            // TickCount wraps around, and the unchecked subtraction still gives the elapsed
            // milliseconds across the wrap. For example, reports at ticks 1000, 1050 and 1120 in
            // one phase post the first and the third.
            var tick = Environment.TickCount;

            if (value.Phase == _lastReportedPhase && unchecked(tick - _lastProgressTick) < 100)
            {
                return;
            }

            _lastReportedPhase = value.Phase;
            _lastProgressTick = tick;

            // Background priority keeps these updates behind input and rendering work. The value
            // is captured by the lambda, and with no running Application the report is dropped.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Any phase not listed, such as Completed, maps to the Completed stage.
                Stage = value.Phase switch
                {
                    ComparisonPhase.LoadOlder => SnapshotCompareStage.LoadOlder,
                    ComparisonPhase.LoadNewer => SnapshotCompareStage.LoadNewer,
                    ComparisonPhase.Compare => SnapshotCompareStage.Compare,
                    ComparisonPhase.Build => SnapshotCompareStage.Build,
                    _ => SnapshotCompareStage.Completed,
                };

                // A report with no total yet shows an indeterminate bar.
                SetProgress(value.Done, value.Total, value.Total == 0);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// For example, done 250 of total 1000 gives 25% and the formatted "250"/"1,000" counts;
        /// done beyond total is clamped to 100%, and total 0 gives 0% with empty text.
        /// </summary>
        private void SetProgress(long done, long total, bool indeterminate)
        {
            IsProgressIndeterminate = indeterminate;
            ProgressPercent = total > 0 ? Math.Min(100d, done * 100d / total) : 0d;
            ProgressText = total > 0
                ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.SnapshotsWizard_Compare_Progress,
                    done.ToString("N0", CultureInfo.CurrentCulture), total.ToString("N0", CultureInfo.CurrentCulture))
                : string.Empty;
        }

        private void RaiseNamesChanged()
        {
            RaisePropertyChanged(nameof(OlderName));
            RaisePropertyChanged(nameof(NewerName));
            RaisePropertyChanged(nameof(OlderWhen));
            RaisePropertyChanged(nameof(NewerWhen));
        }

        #endregion

        #region review

        /// <summary>
        /// Statistics, HasResult and ChangedCount read through to the engine, so they are re-raised
        /// in RaiseReviewChanged once a comparison finishes.
        /// </summary>
        public ComparisonStatistics? Statistics => _engine.Statistics;

        public bool HasResult => _engine.HasResult;

        public SnapshotCompareReviewMode ReviewMode
        {
            get => _reviewMode;
            set
            {
                if (value != _reviewMode)
                {
                    _reviewMode = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Each change starts a new filter pass without awaiting it; ApplyFilterAsync itself
        /// cancels any pass still running.
        /// </summary>
        public SnapshotChangeFilter Filter
        {
            get => _filter;
            set
            {
                if (value != _filter)
                {
                    _filter = value;
                    RaisePropertyChanged();
                    _ = ApplyFilterAsync();
                }
            }
        }

        /// <summary>
        /// Null is stored as empty; whitespace-only text counts as a change here but filters like
        /// no search, since ApplyFilterAsync trims it.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                var next = value ?? string.Empty;

                if (next != _searchText)
                {
                    _searchText = next;
                    RaisePropertyChanged();
                    _ = ApplyFilterAsync();
                }
            }
        }

        /// <summary>
        /// The collection is replaced as a whole instead of edited in place, so FilteredCount is
        /// raised with it.
        /// </summary>
        public ObservableCollection<ComparisonItemVM> FilteredItems
        {
            get => _filteredItems;
            private set
            {
                _filteredItems = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(FilteredCount));
            }
        }

        public int FilteredCount => _filteredItems.Count;

        /// <summary>
        /// Raised only when a filter pass applies its result, so it changes together with the list.
        /// </summary>
        public bool IsFilterActive => _filter != SnapshotChangeFilter.All || _searchText.Length > 0;

        public IReadOnlyList<FolderGrowthVM> TopFolders => _topFolders;

        public int ChangedCount => _engine.Statistics?.ChangedItems ?? 0;

        // The filter caption with its item count ("Added 1,234 items")
        public string FilterText(SnapshotChangeFilter filter)
        {
            var stats = _engine.Statistics;
            var culture = CultureInfo.CurrentCulture;

            return filter switch
            {
                SnapshotChangeFilter.Added => string.Format(culture, Properties.Resources.SnapshotsWizard_Filter_Added,
                                                  (stats?.AddedItems ?? 0).ToString("N0", culture)),
                SnapshotChangeFilter.Deleted => string.Format(culture, Properties.Resources.SnapshotsWizard_Filter_Deleted,
                                                    (stats?.DeletedItems ?? 0).ToString("N0", culture)),
                SnapshotChangeFilter.Modified => string.Format(culture, Properties.Resources.SnapshotsWizard_Filter_Modified,
                                                     (stats?.ModifiedItems ?? 0).ToString("N0", culture)),
                SnapshotChangeFilter.Unchanged => string.Format(culture, Properties.Resources.SnapshotsWizard_Filter_Unchanged,
                                                       (stats?.UnchangedItems ?? 0).ToString("N0", culture)),
                _ => string.Format(culture, Properties.Resources.SnapshotsWizard_Filter_All,
                         (stats?.ChangedItems ?? 0).ToString("N0", culture)),
            };
        }

        /// <summary>
        /// Turns the engine statistics into the summary texts and the top growing folders, then
        /// raises all review properties in one batch.
        /// </summary>
        private void BuildReviewData()
        {
            var stats = _engine.Statistics;
            var culture = CultureInfo.CurrentCulture;

            if (stats == null)
            {
                HeadlineText = SublineText = string.Empty;
                _topFolders = new List<FolderGrowthVM>();

                RaiseReviewChanged();

                return;
            }

            // The headline names the newer snapshot's drive, since its size change is measured
            // against the older one.
            HeadlineText = BuildHeadline(CleanDriveName(_engine.Analysis2Name), stats);
            SublineText = string.Format(culture, Properties.Resources.SnapshotsWizard_Summary_Sub, OlderWhen,
                NewerWhen, stats.ChangedItems.ToString("N0", culture),
                stats.TotalItems.ToString("N0", culture));

            AddedCountText = stats.AddedFiles.ToString("N0", culture);
            AddedLabelText = string.Format(culture, Properties.Resources.SnapshotsWizard_Stat_Added,
                FormatSignedBytes(stats.AddedBytes));

            DeletedCountText = stats.DeletedFiles.ToString("N0", culture);
            // Deleted bytes are negated so the label shows a minus sign; for example, 4096 deleted
            // bytes format as "−" followed by the 4096-byte text.
            DeletedLabelText = string.Format(culture, Properties.Resources.SnapshotsWizard_Stat_Deleted,
                FormatSignedBytes(-stats.DeletedBytes));

            ModifiedCountText = stats.ModifiedFiles.ToString("N0", culture);
            ModifiedLabelText = string.Format(culture, Properties.Resources.SnapshotsWizard_Stat_Modified,
                FormatSignedBytes(stats.ModifiedDelta));

            _topFolders = stats.TopGrowingFolders.Select(p => new FolderGrowthVM(p.Path, p.Delta)).ToList();

            RaiseReviewChanged();
        }

        private void RaiseReviewChanged()
        {
            RaisePropertyChanged(nameof(Statistics));
            RaisePropertyChanged(nameof(HasResult));
            RaisePropertyChanged(nameof(HeadlineText));
            RaisePropertyChanged(nameof(SublineText));
            RaisePropertyChanged(nameof(AddedCountText));
            RaisePropertyChanged(nameof(AddedLabelText));
            RaisePropertyChanged(nameof(DeletedCountText));
            RaisePropertyChanged(nameof(DeletedLabelText));
            RaisePropertyChanged(nameof(ModifiedCountText));
            RaisePropertyChanged(nameof(ModifiedLabelText));
            RaisePropertyChanged(nameof(TopFolders));
            RaisePropertyChanged(nameof(ChangedCount));
        }

        // Whether the drive grew, shrank or kept its size, with the amount
        public static string BuildHeadline(string driveName, ComparisonStatistics stats)
        {
            var culture = CultureInfo.CurrentCulture;

            if (stats.ChangedItems == 0)
            {
                return Properties.Resources.SnapshotsWizard_Summary_NoChanges;
            }

            if (stats.NetDelta > 0)
            {
                return string.Format(culture, Properties.Resources.SnapshotsWizard_Summary_Grew, driveName,
                    DuplicatesWizardVM.FormatBytesText(stats.NetDelta));
            }

            if (stats.NetDelta < 0)
            {
                return string.Format(culture, Properties.Resources.SnapshotsWizard_Summary_Shrank, driveName,
                    DuplicatesWizardVM.FormatBytesText(-stats.NetDelta));
            }

            return string.Format(culture, Properties.Resources.SnapshotsWizard_Summary_SameSize, driveName);
        }

        // Off the UI thread: the source can hold tens of thousands of items; token-discarded so the latest call wins
        private async Task ApplyFilterAsync()
        {
            _filterCancellation?.Cancel();

            var cancellation = new CancellationTokenSource();
            _filterCancellation = cancellation;

            var source = _engine.AllItems;
            var filter = _filter;
            var search = _searchText.Trim();
            var token = cancellation.Token;

            try
            {
                var result = await Task.Run(() =>
                {
                    var list = new List<ComparisonItemVM>();
                    var counter = 0;

                    foreach (var item in source)
                    {
                        // The mask checks the token once every 16384 items, at counts 16384, 32768
                        // and so on, which keeps the check cheap on large lists.
                        if ((++counter & 0x3FFF) == 0)
                        {
                            token.ThrowIfCancellationRequested();
                        }

                        if (!Matches(item, filter))
                        {
                            continue;
                        }

                        // An item matches when the trimmed search occurs in either its name or its
                        // path, ignoring case; an empty search accepts every item the change
                        // filter lets through.
                        if (search.Length > 0
                            && item.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0
                            && item.Path.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        list.Add(item);
                    }

                    return list;
                }, token);

                // A pass cancelled after its loop finished still discards its result, so only the
                // newest pass updates the list.
                if (!token.IsCancellationRequested)
                {
                    FilteredItems = new ObservableCollection<ComparisonItemVM>(result);
                    RaisePropertyChanged(nameof(IsFilterActive));
                }
            }
            catch (OperationCanceledException)
            {
                // A newer filter call superseded this one
            }
            finally
            {
                // The field is cleared only if it still holds this pass's source, so a newer
                // pass's source is not lost; each pass disposes only its own source.
                if (ReferenceEquals(_filterCancellation, cancellation))
                {
                    _filterCancellation = null;
                }

                cancellation.Dispose();
            }
        }

        private static bool Matches(ComparisonItemVM item, SnapshotChangeFilter filter)
        {
            // The default case covers All and gives every status except Unchanged.
            return filter switch
            {
                SnapshotChangeFilter.Added => item.ChangeStatus == ComparisonItemVM.ChangeType.Added,
                SnapshotChangeFilter.Deleted => item.ChangeStatus == ComparisonItemVM.ChangeType.Deleted,
                SnapshotChangeFilter.Modified => item.ChangeStatus == ComparisonItemVM.ChangeType.Modified,
                SnapshotChangeFilter.Unchanged => item.ChangeStatus == ComparisonItemVM.ChangeType.Unchanged,
                _ => item.ChangeStatus != ComparisonItemVM.ChangeType.Unchanged,
            };
        }

        // Back to drive selection. The engine is cleared first, so it no longer holds the trees being released.
        public void GoToLibrary()
        {
            // The busy guard keeps the engine from being cleared under a running comparison.
            if (IsBusy)
            {
                return;
            }

            _engine.Clear();
            // The list is replaced before the holds are released, so the grid stops binding to
            // items of the released trees.
            FilteredItems = new ObservableCollection<ComparisonItemVM>();
            ReleaseTreesReadForComparison();
            RefreshEntries();
            CurrentStep = SnapshotCompareStep.Library;
        }

        /// <summary>
        /// The report page starts with no path or error, so the previous save's outcome is not
        /// shown again.
        /// </summary>
        public void GoToReport()
        {
            if (!HasResult || IsBusy)
            {
                return;
            }

            _lastReportPath = null;
            _reportError = null;
            RaisePropertyChanged(nameof(LastReportPath));
            RaisePropertyChanged(nameof(ReportError));
            CurrentStep = SnapshotCompareStep.Report;
        }

        public void BackToReview()
        {
            if (!HasResult || IsBusy)
            {
                return;
            }

            CurrentStep = SnapshotCompareStep.Review;
        }

        /// <summary>
        /// Refreshes the library and goes back to it when there is no comparison to review.
        /// </summary>
        public void SyncStepWithData()
        {
            // Stays on Review or Report when a result still exists; otherwise returns to Library
            // after the refresh.
            if (IsBusy)
            {
                return;
            }

            RefreshEntries();

            if (!HasResult)
            {
                CurrentStep = SnapshotCompareStep.Library;
            }
        }

        #endregion

        #region report

        public SnapshotReportFormat ReportFormat
        {
            get => _reportFormat;
            set
            {
                if (value != _reportFormat)
                {
                    _reportFormat = value;
                    RaisePropertyChanged();
                }
            }
        }

        public SnapshotReportScope ReportScope
        {
            get => _reportScope;
            set
            {
                if (value != _reportScope)
                {
                    _reportScope = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string? LastReportPath => _lastReportPath;

        public string? ReportError => _reportError;

        public bool IsReportSaving => _isReportSaving;

        /// <summary>
        /// CurrentFilter counts the list as filtered now; the other scope counts all changed items
        /// from the statistics.
        /// </summary>
        public int ReportItemCount(SnapshotReportScope scope)
        {
            return scope == SnapshotReportScope.CurrentFilter ? _filteredItems.Count : ChangedCount;
        }

        public string SuggestedReportFileName
        {
            get
            {
                var drive = CleanDriveName(_engine.Analysis2Name);
                // The date comes from the newer analysis, or today when it has none, and is always
                // in yyyy-MM-dd form whatever the culture.
                var date = (_engine.Analysis2Date ?? DateTime.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                var name = string.Format(CultureInfo.CurrentCulture, Properties.Resources.SnapshotsWizard_Report_DefaultName,
                    drive, date);

                // Characters that cannot appear in file names are replaced; for example, a drive
                // name "C:" becomes "C_".
                foreach (var invalid in Path.GetInvalidFileNameChars())
                {
                    name = name.Replace(invalid, '_');
                }

                // The extension follows the current ReportFormat, so changing the format changes
                // the suggestion.
                return name + (ReportFormat == SnapshotReportFormat.Csv ? ".csv" : ".html");
            }
        }

        /// <summary>
        /// Without a result the report has no items and default statistics. The CurrentFilter scope
        /// copies the list as filtered now; the other scope takes every item except unchanged ones
        /// from the engine.
        /// </summary>
        public SnapshotComparisonReport BuildReport()
        {
            var stats = _engine.Statistics ?? new ComparisonStatistics();
            var culture = CultureInfo.CurrentCulture;

            IReadOnlyList<ComparisonItemVM> items;

            if (!HasResult)
            {
                items = new List<ComparisonItemVM>();
            }
            else
            {
                items = ReportScope == SnapshotReportScope.CurrentFilter
                            ? _filteredItems.ToList()
                            : _engine.AllItems.Where(p => p.ChangeStatus != ComparisonItemVM.ChangeType.Unchanged).ToList();
            }

            var scopeText = ReportScope == SnapshotReportScope.CurrentFilter
                                ? string.Format(culture, Properties.Resources.SnapshotsWizard_Report_Filtered, items.Count.ToString("N0", culture))
                                : string.Format(culture, Properties.Resources.SnapshotsWizard_Report_AllChanges, items.Count.ToString("N0", culture));

            return new SnapshotComparisonReport
            {
                OlderName = _engine.Analysis1Name,
                OlderDate = _engine.Analysis1Date,
                NewerName = _engine.Analysis2Name,
                NewerDate = _engine.Analysis2Date,
                Statistics = stats,
                Items = items,
                ScopeText = scopeText,
            };
        }

        /// <summary>
        /// A save already running or a missing result makes the call a no-op. The report is built
        /// and the format captured on the calling thread, and only the file write runs on the
        /// thread pool.
        /// </summary>
        public async Task SaveReportAsync(string filePath)
        {
            if (_isReportSaving || !HasResult)
            {
                return;
            }

            _isReportSaving = true;
            _lastReportPath = null;
            _reportError = null;
            RaisePropertyChanged(nameof(IsReportSaving));
            RaisePropertyChanged(nameof(LastReportPath));
            RaisePropertyChanged(nameof(ReportError));

            var report = BuildReport();
            var format = ReportFormat;

            try
            {
                await Task.Run(() =>
                {
                    if (format == SnapshotReportFormat.Csv)
                    {
                        SnapshotComparisonReportWriter.WriteCsv(filePath, report);
                    }
                    else
                    {
                        SnapshotComparisonReportWriter.WriteHtml(filePath, report);
                    }
                });

                // Set only after the writer returns, so a failed write leaves the path null and
                // sets ReportError instead.
                _lastReportPath = filePath;
                Logging.Internals.Log?.Info("Snapshot change report written to '{0}' ({1} rows)", filePath, report.Items.Count);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Writing the snapshot change report failed", ex);
                _reportError = ex.Message;
            }
            finally
            {
                // Cleared in the finally so a failed write can be retried, and all three outcome
                // properties are raised once, whatever the result.
                _isReportSaving = false;
                RaisePropertyChanged(nameof(IsReportSaving));
                RaisePropertyChanged(nameof(LastReportPath));
                RaisePropertyChanged(nameof(ReportError));
            }
        }


        #endregion

        #region helper methods

        public static string FormatWhen(DateTime? date)
        {
            // "g" is the culture's short date with short time; a missing date shows the em dash.
            return date.HasValue ? date.Value.ToString("g", CultureInfo.CurrentCulture) : UnknownValueText;
        }

        public static string FormatSignedBytes(long bytes)
        {
            // Positive values get "+" and negative values a U+2212 minus sign before the absolute
            // size; zero is shown without a sign.
            return bytes > 0 ? "+" + DuplicatesWizardVM.FormatBytesText(bytes)
                       : bytes < 0 ? "−" + DuplicatesWizardVM.FormatBytesText(-bytes)
                           : DuplicatesWizardVM.FormatBytesText(0);
        }

        #endregion
    }

}
