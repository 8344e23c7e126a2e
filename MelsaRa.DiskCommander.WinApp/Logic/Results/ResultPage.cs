using System.ComponentModel;
using System.Globalization;
using System.Windows;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Properties;
using Converter = MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskCommander.WinApp.Logic.Results;

/// <summary>
/// One result - a search, an analysis, a comparison - and every fact of it the UI can show.
/// </summary>
public sealed class ResultPage : ObservableObject
{
   private ResultState _state;
   private double _progress;
   private DateTimeOffset? _finished;
   private bool _isSaved;
   private long? _itemCount;
   private string _summary = string.Empty;
   private string _terms = string.Empty;
   private bool _isCurrent;
   private bool _isWaiting;
   private bool _isReading;
   private FilePane? _shownIn;
   private DateTimeOffset? _reportWritten;

   /// <summary>
   /// A page that is not running and not shown drops its visual once untouched for this long.
   /// </summary>
   public static readonly TimeSpan ColdAfter = TimeSpan.FromMinutes(10);

   internal ResultPage(ResultKind kind, FileObject location, string locationPath, ResultParameters parameters)
   {
      Id = Guid.NewGuid();
      Kind = kind;
      Location = location;
      // An empty path falls back to the location's own path. The location itself may be null, and
      // then the path is empty.
      LocationPath = locationPath.Length > 0 ? locationPath : location?.FullPath ?? string.Empty;
      Parameters = parameters;
      Started = DateTimeOffset.Now;
      // A new page counts as just shown, so it cannot go cold during its first ColdAfter.
      LastShown = Started;
   }

   public Guid Id { get; }

   // Properties may be updated from a worker thread. Notifications raised off the UI thread are
   // marshalled to it with BeginInvoke, so a worker is never held up; those raised on the UI thread
   // notify synchronously.
   protected override void OnPropertyChanged(PropertyChangedEventArgs e)
   {
      // Application.Current can be null outside a running WPF application, for example in a host
      // without one. The notification is then raised in place.
      System.Windows.Threading.Dispatcher dispatcher = Application.Current?.Dispatcher;
      if (dispatcher == null || dispatcher.CheckAccess())
      {
         base.OnPropertyChanged(e);
         return;
      }

      // Once shutdown has begun, queued callbacks may never run, so the notification is dropped
      // instead of being posted.
      if (dispatcher.HasShutdownStarted)
         return;

      // Background priority lets bursts of progress updates sit behind input and rendering.
      // Several queued notifications for one property may then arrive together.
      dispatcher.BeginInvoke(new Action(() => base.OnPropertyChanged(e)), System.Windows.Threading.DispatcherPriority.Background);
   }

   public ResultKind Kind { get; }

   public FileObject Location { get; private set; }

   public string LocationPath { get; }

   /// <summary>
   /// Points at the current tree instance for this volume.
   /// </summary>
   internal void Rebind(FileObject location)
   {
      // A null location is ignored, so a rebind can never clear Location. The same instance raises
      // nothing.
      if (location != null && !ReferenceEquals(Location, location))
      {
         Location = location;
         RaisePropertyChanged(nameof(Location));
      }
   }

   public ResultParameters Parameters { get; }

   public string Terms
   {
      get => _terms;
      set
      {
         // Null is stored as empty, so readers can always test Length.
         string next = value ?? string.Empty;
         if (_terms == next)
            return;
         _terms = next;
         RaisePropertyChanged();
      }
   }

   /// <summary>
   /// When the page was created; it never moves.
   /// </summary>
   public DateTimeOffset Started { get; }

   /// <summary>
   /// When the user last touched it - needed to drop cold pages.
   /// </summary>
   public DateTimeOffset LastShown { get; private set; }

   public ResultState State
   {
      get => _state;
      private set
      {
         if (_state == value)
            return;
         _state = value;
         // IsRunning depends on State, so it is announced with State. PrimaryAction and its text
         // follow through RaiseStatusChanged.
         RaisePropertyChanged();
         RaisePropertyChanged(nameof(IsRunning));
         RaiseStatusChanged();
      }
   }

   public bool IsRunning => _state == ResultState.Running;

   /// <summary>
   /// Whether the worker produced its answer - the one the summary, the counts and a saved report
   /// speak for.
   /// </summary>
   public bool HasAnswer => _state is ResultState.Finished or ResultState.Stale or ResultState.Cleaned;

   /// <summary>
   /// 0..1, or 0 when the work cannot say how far it has got.
   /// </summary>
   public double Progress
   {
      get => _progress;
      private set
      {
         // Repeated reports that differ by less than 0.01 % raise nothing. The percent badge only
         // shows whole percents, so smaller steps cannot change what the user reads.
         if (Math.Abs(_progress - value) < 0.0001)
            return;
         _progress = value;
         RaisePropertyChanged();
         RaiseStatusChanged();
      }
   }

   /// <summary>
   /// Whether the work is queued behind other work rather than running.
   /// </summary>
   public bool IsWaiting
   {
      get => _isWaiting;
      internal set
      {
         if (_isWaiting == value)
            return;
         _isWaiting = value;
         RaisePropertyChanged();
         RaiseStatusChanged();
      }
   }

   /// <summary>
   /// Whether this result's volume is being read; the badge and the headline say so ahead of
   /// any other state.
   /// </summary>
   public bool IsReading
   {
      get => _isReading;
      internal set
      {
         if (_isReading == value)
            return;
         _isReading = value;
         RaisePropertyChanged();
         RaiseStatusChanged();
      }
   }

   /// <summary>
   /// What the search or analysis found or saw, in one plain sentence: "4,231 files, 18,2 GB" or "12
   /// duplicate groups, 48,2 GB recoverable".
   /// </summary>
   public string Summary
   {
      get => _summary;
      private set
      {
         if (_summary == value)
            return;
         _summary = value;
         RaisePropertyChanged();
         RaiseStatusChanged();
      }
   }

   /// <summary>
   /// How many items the finished result holds - the hits of a search, the groups of an analysis - for
   /// the badge that may show "4 231". Unset for results without a meaningful count.
   /// </summary>
   public long? ItemCount
   {
      get => _itemCount;
      // This setter has no equality check and raises StatusText and the other status texts but not
      // ItemCount itself. Bindings to ItemCount do not see the change.
      set
      {
         _itemCount = value;
         RaiseStatusChanged();
      }
   }

   /// <summary>
   /// When the work ended, whatever the outcome.
   /// </summary>
   public DateTimeOffset? Finished
   {
      get => _finished;
      private set
      {
         _finished = value;
         RaisePropertyChanged();
      }
   }

   public bool IsCurrent
   {
      get => _isCurrent;
      set
      {
         if (_isCurrent == value)
            return;
         _isCurrent = value;
         RaisePropertyChanged();
      }
   }

   /// <summary>
   /// Which pane is showing this result's tab, when one is.
   /// </summary>
   public FilePane? ShownIn
   {
      get => _shownIn;
      set
      {
         if (_shownIn == value)
            return;
         _shownIn = value;
         RaisePropertyChanged();
      }
   }

   /// <summary>
   /// Whether any pane is showing this result right now.
   /// </summary>
   public bool IsShown => _shownIn.HasValue || _isCurrent;

   /// <summary>
   /// Whether this result is saved and its volume's parent holds loaded snapshots.
   /// </summary>
   internal bool IsKeptSnapshot => IsSaved && (Location?.GetVolume?.Parent?.IsLoadedSnapshots ?? false);

   public bool IsSaved
   {
      get => _isSaved;
      set
      {
         if (_isSaved == value)
            return;
         _isSaved = value;
         RaisePropertyChanged();
         // PrimaryAction depends on IsSaved as well as State, so both of its dependants are raised
         // here too.
         RaisePropertyChanged(nameof(PrimaryAction));
         RaisePropertyChanged(nameof(PrimaryActionText));
      }
   }

   /// <summary>
   /// When the current report file was written, or `null` while there is none.
   /// </summary>
   public DateTimeOffset? ReportWritten
   {
      get => _reportWritten;
      // Like ItemCount, this raises only the status texts, which is where the report time appears,
      // in the headline.
      set
      {
         _reportWritten = value;
         RaiseStatusChanged();
      }
   }

   /// <summary>
   /// The visual the owning pane showed for this result, so it can later come back as it was while the
   /// user last looked at it. Released by `DropPageIfCold` once the page has gone cold.
   /// </summary>
   public FrameworkElement Host { get; set; }

   /// <summary>
   /// Where this result is shown, as the navigation understands it.
   /// </summary>
   public Destination Destination => new ResultDestination(Kind, Location, AnalysisLens.Overview);

   /// <summary>
   /// The lens last shown for this result, so returning to it comes back to what was reviewed last.
   /// </summary>
   public AnalysisLens? LastLens { get; set; }

   public string Title
   {
      get
      {
         string kind = Kind switch
                       {
                          ResultKind.Search => Resources.Result_Search,
                          ResultKind.Analysis => Resources.Result_SpaceAnalysis,
                          ResultKind.FilesInUse => Resources.TabItem_OpenFiles,
                          ResultKind.Marked => Resources.Result_Marked,
                          ResultKind.Comparison => Resources.Crumb_Comparison,
                          ResultKind.Security => Resources.Result_Security,
                          _ => string.Empty
                       };

         if (Kind == ResultKind.Marked)
            return kind;

         // The parameter key, such as a search term, wins over the location's name. The same rule
         // feeds Where.
         string where = Parameters.Key.Length > 0 ? Parameters.Key : Location?.Name ?? string.Empty;
         return where.Length > 0 ? kind + " · " + where : kind;
      }
   }

   /// <summary>
   /// Where it came from, as a bare phrase.
   /// </summary>
   public string Where => Kind == ResultKind.Marked
                          ? string.Empty
                          : Parameters.Key.Length > 0
                             ? Parameters.Key
                             : Location?.Name ?? string.Empty;

   /// <summary>
   /// What the one action this result owns means right now.
   /// </summary>
   public ResultAction PrimaryAction => State == ResultState.Running ? ResultAction.Cancel : IsSaved ? ResultAction.Export : ResultAction.Close;

   public string PrimaryActionText => PrimaryAction switch
                                      {
                                         ResultAction.Cancel => Resources.Duplicates_CancelButton,
                                         ResultAction.Export => Resources.Result_Report,
                                         _ => Resources.Result_Close
                                      };

   /// <summary>
   /// The icon of the kind of this result, as a pack URI into the navigation artwork.
   /// </summary>
   public string IconPath
   {
      get
      {
         string icon = Kind switch
                       {
                          ResultKind.Search => "magnifier",
                          ResultKind.Analysis => "analysis",
                          ResultKind.FilesInUse => "system",
                          ResultKind.Marked => "markeditems",
                          ResultKind.Comparison => "snapshots",
                          ResultKind.Security => "security",
                          _ => "files"
                       };
         return "pack://application:,,,/Resources/artwork/navigation/" + icon + ".png";
      }
   }

   /// <summary>
   /// The badge a pane overlays on a result's icon - "12 %" or the counts while it runs, a count or
   /// an age once it has finished.
   /// </summary>
   public string StatusText
   {
      get
      {
         if (IsReading)
            return Resources.Result_Reading;

         if (IsWaiting && !IsRunning)
            return Resources.Result_Waiting;

         // Reading outranks waiting, and waiting outranks every state label. A page that is both
         // waiting and running shows the state, because Begin clears IsWaiting but a late report
         // can set it again.
         return State switch
                {
                   ResultState.Open => string.Empty,
                   ResultState.Running =>
                      Progress > 0
                         ? (int)(Progress * 100) + " %"
                         : LiveTotals is FileObject.ScanTotals live
                            ? string.Format(Resources.StatusBar_Details_Files, Converter.Converter.PrettyNumberConverter(live.FileCount))
                            : Resources.Result_Running,
                   ResultState.Stale => Resources.Result_Stale,
                   ResultState.Cancelled => Resources.Result_Cancelled,
                   ResultState.Failed => Resources.Result_Failed,
                   _ => FinishedBadge()
                };
      }
   }

   public bool StatusIsAccent => State == ResultState.Running || IsReading;

   /// <summary>
   /// The headline a result's own surface reads first: what is happening to it and what came of it,
   /// as one line joined with " · ".
   /// </summary>
   public string Headline
   {
      get
      {
         // Reading and waiting come ahead of the state labels.
         if (IsReading)
            return Summary.Length > 0
                      ? Resources.Result_Head_Reading + " · " + Summary
                      : Resources.Result_Head_Reading;

         if (IsWaiting && !IsRunning)
            return Summary.Length > 0
                      ? Resources.Result_Head_Waiting + " · " + Summary
                      : Resources.Result_Head_Waiting;

         // Open gives an empty state part, which the join below drops, so a page that never ran
         // reads only as its summary and any report line.
         string state = State switch
                        {
                           ResultState.Running => Progress > 0 ? string.Format(CultureInfo.CurrentCulture, Resources.Result_Head_RunningPercent, (int)(Progress * 100)) : Resources.Result_Running,
                           ResultState.Stale => Resources.Result_Stale,
                           ResultState.Cancelled => Resources.Result_Cancelled,
                           ResultState.Failed => Resources.Result_Failed,
                           ResultState.Open => string.Empty,
                           _ => FinishedSentence()
                        };

         // RunStarted is null for a result restored or taken from an earlier run, so such pages
         // show no runtime at all, not a zero.
         string runtime = RunStarted is DateTimeOffset startedAt && Elapsed is TimeSpan run
                             ? TimeFormatter.FormatDuration(run)
                             : string.Empty;

         // The order of parts differs by state. A finished or cleaned page leads with what it
         // found. A running page with live counts leads with its progress and counts, and leaves
         // out the summary, which may still hold the last pass's text. Empty parts fall away in
         // the join, so no doubled " · " appears.
         string[] parts = State switch
                          {
                             ResultState.Finished or ResultState.Cleaned => [Summary, runtime, state],
                             ResultState.Running when LiveTotals is FileObject.ScanTotals live => [state, CountsText(live), runtime],
                             _ => [Summary, state, runtime]
                          };

         string report = ReportWritten is DateTimeOffset written
                            ? string.Format(CultureInfo.CurrentCulture, Resources.Result_Head_ReportWritten, TimeFormatter.FormatPointInTime(written, Resources.TimeFormatter_AtTime, Resources.TimeFormatter_OnDate))
                            : string.Empty;

         return string.Join(" · ", parts.Append(report).Where(part => !string.IsNullOrEmpty(part)));
      }
   }

   /// <summary>
   /// "Finished at 14:41", or a dated form once that moment is a day or more behind.
   /// </summary>
   internal string FinishedSentence()
   {
      if (Finished is not DateTimeOffset finished)
         return string.Empty;

      return TimeFormatter.FormatPointInTime(finished, Resources.Result_Head_FinishedAt, Resources.Result_Head_FinishedOn);
   }

   /// <summary>
   /// The small badge shown over a finished result's icon. Kinds that count their items state how
   /// many they turned up; other kinds show how long ago they ran.
   /// </summary>
   private string FinishedBadge()
   {
      // With an ItemCount of zero, a counted kind shows "0". Analysis and Security always show an
      // age instead.
      if (ItemCount is long count && Kind is ResultKind.Search or ResultKind.FilesInUse or ResultKind.Marked or ResultKind.Comparison)
         return count.ToString("N0", CultureInfo.CurrentCulture);

      return Age();
   }

   /// <summary>
   /// How long ago the work finished, for a kind that shows no item count, so an old result reads as
   /// old at a glance. Falls back to the summary while there is no finish time.
   /// </summary>
   private string Age()
   {
      if (Finished is not DateTimeOffset finished)
         return Summary;

      TimeSpan age = DateTimeOffset.Now - finished;

      if (age < TimeSpan.FromMinutes(1))
         return Resources.Result_JustNow;

      // For example, an age of 59 minutes 50 seconds truncates to "59 minutes ago". The badge
      // reads "1 hours" only once it is a full hour old.
      if (age < TimeSpan.FromHours(1))
         return string.Format(CultureInfo.CurrentCulture, Resources.Result_MinutesAgo, (int)age.TotalMinutes);

      if (age < TimeSpan.FromDays(1))
         return string.Format(CultureInfo.CurrentCulture, Resources.Result_HoursAgo, (int)age.TotalHours);

      // From one day old onward, the badge gives the finish date instead of a growing hour count.
      return finished.ToString("d", CultureInfo.CurrentCulture);
   }

   /// <summary>
   /// Re-raises the status texts of a finished or cleaned result, so an age such as "10 minutes ago"
   /// stays current.
   /// </summary>
   internal void RefreshAge()
   {
      // Only states whose badge can be an age are refreshed. Running pages refresh through their
      // own progress and counts.
      if (State == ResultState.Finished || State == ResultState.Cleaned)
         RaiseStatusChanged();
   }

   /// <summary>
   /// Marks the result as running again and clears the outcome of the last pass, so the status
   /// reads live and the tab shows its busy mark without waiting for the worker to start reporting.
   /// </summary>
   public void Begin()
   {
      // The steps are ordered so that State changes last. The final round of status notifications
      // then finds progress at 0, no live totals and no stale waiting flag, and the first busy
      // badge reads "Running" and not the last pass's "100 %".
      Progress = 0;
      // LiveTotals has a private setter that raises nothing itself. The State change below carries
      // its reset to the badge and the headline.
      LiveTotals = null;
      RunStarted = DateTimeOffset.Now;
      IsWaiting = false;
      State = ResultState.Running;
   }

   /// <summary>
   /// `Begin`, unless the result is already running or has ended on or after `askedAt`, so a late
   /// start never flips a finished or cancelled page back to running.
   /// </summary>
   public void BeginUnlessEndedSince(DateTimeOffset askedAt)
   {
      // A page already running is not restarted; one that ended at or after the ask stays ended.
      if (IsRunning || Finished is DateTimeOffset ended && ended >= askedAt)
         return;

      Begin();
   }

   /// <summary>
   /// When the last run began, so the page can tell how long it has been at it.
   /// </summary>
   public DateTimeOffset? RunStarted { get; private set; }

   /// <summary>
   /// How long the run has lasted - still counting while it runs, frozen at its end once it has one.
   /// </summary>
   public TimeSpan? Elapsed
   {
      get
      {
         if (RunStarted is not DateTimeOffset started)
            return null;

         // A running page counts up to now. An ended page freezes at Finished. If it has no finish
         // time yet while not running, it reads as zero rather than growing.
         DateTimeOffset end = IsRunning ? DateTimeOffset.Now : Finished ?? started;

         return end - started;
      }
   }

   public void ReportProgress(double fraction)
   {
      Progress = Math.Clamp(fraction, 0, 1);
   }

   /// <summary>
   /// The items and the bytes the running scan has counted so far, for the running badge. `null`
   /// while the scan cannot say yet.
   /// </summary>
   public FileObject.ScanTotals? LiveTotals { get; private set; }

   /// <summary>
   /// Takes the latest counts a running scan reports; ignored while not running or when the counts
   /// are empty.
   /// </summary>
   public void ReportCounts(FileObject.ScanTotals totals)
   {
      // Counts that arrive after Cancel, Finish or Fail are dropped, so a late worker report
      // cannot change the badge of an ended page.
      if (!IsRunning || !totals.HasCounts)
         return;

      // Most reports repeat the last counts; raise only for what the user can read differently.
      if (LiveTotals is FileObject.ScanTotals last && last.FileCount == totals.FileCount && last.FolderCount == totals.FolderCount && last.SizeOnDisk == totals.SizeOnDisk)
         return;

      LiveTotals = totals;
      RaiseStatusChanged();
   }

   /// <summary>
   /// The count part of the running headline - "N files" and "N folders", plus a size once one is known.
   /// </summary>
   private static string CountsText(FileObject.ScanTotals totals)
   {
      List<string> parts =
      [
         string.Format(Resources.StatusBar_Details_Files, Converter.Converter.PrettyNumberConverter(totals.FileCount)),
         string.Format(Resources.StatusBar_Details_Folders, Converter.Converter.PrettyNumberConverter(totals.FolderCount))
      ];

      // A size of zero means none is known yet, so it is left out instead of being shown as "0
      // bytes".
      if (totals.SizeOnDisk > 0)
         parts.Add(Converter.Converter.ConvertBytes(totals.SizeOnDisk, 2, true) ?? string.Empty);

      return string.Join(Resources.StatusBar_Details_Separator, parts);
   }

   /// <summary>
   /// Records a result that has finished.
   /// </summary>
   /// <param name="summary">
   /// A plain sentence about what came of it - "4,231 files, 18,2 GB" or "12 duplicate groups, 48,2 GB
   /// recoverable". Left unchanged when empty.
   /// </param>
   public void Finish(string summary)
   {
      // An empty summary keeps the one already set, for example by DescribeIfSilent while the page
      // was running.
      if (!string.IsNullOrEmpty(summary))
         Summary = summary;

      Finished = DateTimeOffset.Now;
      // Progress is forced to 1 before the state changes, so that a later Begin resetting it to 0
      // always raises a change.
      Progress = 1;
      State = ResultState.Finished;
   }

   /// <summary>
   /// Records a result whose answer came from an earlier run: it has no run of its own, and it takes
   /// the earlier finish time, or now when there is none or it lies in the future.
   /// </summary>
   public void FinishFromEarlier(string summary, DateTimeOffset? doneAt)
   {
      if (!string.IsNullOrEmpty(summary))
         Summary = summary;

      DateTimeOffset now = DateTimeOffset.Now;
      // Clearing RunStarted keeps Elapsed null, so the headline does not pair this answer with the
      // duration of some older run on the same page.
      RunStarted = null;
      IsWaiting = false;
      // A future doneAt is replaced by now, so Age never sees a negative span and Finished never
      // lies ahead of the clock.
      Finished = doneAt is DateTimeOffset done && done <= now ? done : now;
      Progress = 1;
      State = ResultState.Finished;
   }

   /// <summary>
   /// Sets the summary only while the result carries none.
   /// </summary>
   public void DescribeIfSilent(string summary)
   {
      if (!string.IsNullOrEmpty(summary) && string.IsNullOrEmpty(Summary))
         Summary = summary;
   }

   /// <summary>
   /// Sets the summary outright. `DescribeIfSilent` only fills an empty summary; this replaces one
   /// that is no longer true.
   /// </summary>
   public void Restate(string summary)
   {
      Summary = summary;
   }

   /// <summary>
   /// Records a result that ended without a usable answer.
   /// </summary>
   public void Fail(string summary)
   {
      Summary = summary;
      Finished = DateTimeOffset.Now;
      State = ResultState.Failed;
   }

   /// <summary>
   /// Cancel only acts while running. A page that has already finished or failed keeps its outcome
   /// and its finish time.
   /// </summary>
   public void Cancel()
   {
      if (!IsRunning)
         return;

      // Progress is left where it stopped. The badge shows "Cancelled" in any case, so the
      // fraction matters only if the page is begun again.
      Finished = DateTimeOffset.Now;
      State = ResultState.Cancelled;
   }

   /// <summary>
   /// The root changed under the result, so its answer is no longer current.
   /// </summary>
   public void MarkStale()
   {
      // An Open page has no answer to go stale, and a Stale one already says so. Every other
      // state, Cancelled and Failed included, turns Stale.
      switch (State)
      {
         case ResultState.Open:
         case ResultState.Stale:
            return;
      }

      State = ResultState.Stale;
   }

   /// <summary>
   /// Puts a saved result back as it was, so the backstage can show it as stale instead of launching a
   /// search nobody asked for.
   /// </summary>
   public void RestoreAsSaved(string summary, DateTimeOffset finished)
   {
      // Stale instead of Finished, so the page shows the saved answer without claiming it is
      // current, and nothing launches on restore.
      Summary = summary;
      Finished = finished;
      State = ResultState.Stale;
   }

   public void RestoreAsKept(string summary, DateTimeOffset finished)
   {
      Summary = summary;
      Finished = finished;
      State = ResultState.Finished;
   }

   /// <summary>
   /// Marks that the user cleaned the results away.
   /// </summary>
   public void MarkCleaned(string summary)
   {
      Summary = summary;
      Finished = DateTimeOffset.Now;
      State = ResultState.Cleaned;
   }

   /// <summary>
   /// Records that the user has just used this result, which restarts its cold clock.
   /// </summary>
   internal void Touch()
   {
      LastShown = DateTimeOffset.Now;
   }

   /// <summary>
   /// Releases the page's visual when it is neither running nor shown and has gone untouched for
   /// `ColdAfter`. Returning to a dropped page re-renders it. Returns whether it did.
   /// </summary>
   public bool DropPageIfCold()
   {
      // A visible or running page keeps its visual whatever its age, because ColdAfter counts only
      // while the page is hidden and idle.
      if (Host == null || IsRunning || IsShown)
         return false;

      TimeSpan age = DateTimeOffset.Now - LastShown;

      if (age < ColdAfter)
         return false;

      // Clearing Host raises no notification. The caller acts on the returned true.
      Host = null;
      return true;
   }

   // One announcement for everything a pane, the status bar and the backstage read from a result -
   // the state, the progress and the summary all feed the same badge, headline and action.
   private void RaiseStatusChanged()
   {
      RaisePropertyChanged(nameof(StatusText));
      RaisePropertyChanged(nameof(StatusIsAccent));
      RaisePropertyChanged(nameof(Headline));
      RaisePropertyChanged(nameof(PrimaryAction));
      RaisePropertyChanged(nameof(PrimaryActionText));
   }
}
