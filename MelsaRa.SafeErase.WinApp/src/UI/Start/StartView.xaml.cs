/*
 * Drives the start page: a status card that says how long ago browser data, Windows data and free
 * space were last erased, and a grid of tiles that navigate to the task pages. Each navigation to
 * the page reloads the cleanup history, rebuilds the tiles and repaints the card. The recycle bin
 * count and the newest report line are fetched on worker threads. Each fetch carries a request
 * number, so a late answer from an earlier visit is dropped. The card's actions fill the shared
 * TasksToExecute queue, run warnings and dialogs, and then ask the main window to start the erase
 * operation.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.SafeErase.WinApp.UI.Privacy;
using MelsaRa.SafeErase.WinApp.UI.Tools;

namespace MelsaRa.SafeErase.WinApp.UI.Start;

/// <summary>
/// The start page - a status card with an "erase traces" action and a grid of
/// action tiles that navigate to the respective task pages.
/// </summary>
public partial class StartView : UserControl, INavigationPage
{
    // The status card's "last cleanup" line comes from the newest XML report;
    // reading the directory off the UI thread keeps cross-page navigation instant.
    private CleanupHistory _history = new();
    /// <summary>
    /// Last recycle bin count and size. Null either before the first query or when the query itself
    /// returned null; _recycleBinKnown tells those two cases apart.
    /// </summary>
    private (long Items, long Bytes)? _recycleBin;
    /// <summary>
    /// False until the first query finishes. While false, the recycle bin pill shows "…" and
    /// EraseTraces queries the bin itself instead of using the cached value.
    /// </summary>
    private bool _recycleBinKnown;
    /// <summary>
    /// Raised on each RefreshRecycleBin call. A query result is used only if no newer call started
    /// while it was running.
    /// </summary>
    private int _recycleBinRequest;
    /// <summary>
    /// Same stale-result guard as _recycleBinRequest, here for the asynchronous "last cleanup"
    /// line.
    /// </summary>
    private int _lastCleanupRequest;

    /// <summary>
    /// One view model for the whole status card. ShowStatus overwrites its properties in place
    /// instead of creating a new one.
    /// </summary>
    private readonly StatusCardViewModel _card = new();
    /// <summary>
    /// Bound as the tiles' ItemsSource in the constructor, so Clear and Add in BuildTiles show up
    /// in the grid directly.
    /// </summary>
    private readonly ObservableCollection<ActionCardViewModel> _tiles = [];

    public StartView()
    {
        InitializeComponent();
        // The card binds to _card. Its rows and texts stay unset until OnNavigatedTo calls
        // UpdateStatusCard.
        StatusCard.DataContext = _card;
        Tiles.ItemsSource = _tiles;

        // In Fortress Mode and ValnoLio the status card is hidden and the heading
        // takes its place.
        if (SharedConfig.IsFortressMode || SharedConfig.IsValnoLio)
        {
            StatusCard.Visibility = System.Windows.Visibility.Collapsed;
            TilesHeader.Margin = new System.Windows.Thickness(0, 0, 0, 12);
        }

        // Only the illustration is set here. The status values depend on the history, which is
        // loaded on each navigation.
        InitStatusCard();
        BuildTiles();
    }

    /// <summary>
    /// The start page has its own help topic; in Fortress Mode the Fortress Mode
    /// topic is used instead.
    /// </summary>
    public int HelpTopicId => SharedConfig.IsFortressMode
        ? 214
        : 200;

    public void OnNavigatedTo(object? parameter)
    {
        // The tiles are rebuilt on every visit, so the lock state of the Fortress Mode and
        // ValnoLio tiles and the erase tiles reflects the current settings.
        RefreshLicense();
        UpdateStatusCard();
    }

    /// <summary>
    /// The start page holds no unsaved input, so navigating away is never blocked.
    /// </summary>
    public bool CanNavigateAway() => true;

    /// <summary>
    /// Rebuilds the tiles.
    /// </summary>
    public void RefreshLicense() => BuildTiles();

    private void InitStatusCard()
    {
        _card.Illustration = UiIcons.Get("pack://application:,,,/;component/Resources/artwork/ui22/status/status-illustration.png");
    }

    private void UpdateStatusCard()
    {
        // The history is reloaded on each visit and not cached across visits. Cleanups finished on
        // other pages are therefore reflected when the user returns.
        _history = CleanupHistory.Load();
        ShowStatus();
        // The setter callback lets ShowLastCleanup clear the line at once and fill it in when the
        // worker-thread read completes.
        ShowLastCleanup(text => _card.LeadText = text);
        // Fire-and-forget: ShowStatus has already drawn the recycle bin row with its cached or "…"
        // value, and RefreshRecycleBin repaints the card when the new count arrives.
        RefreshRecycleBin();
    }

    /// <summary>
    /// Rebuilds every card property from _history, _recycleBin and the current time. It is called
    /// again whenever the recycle bin value changes, which also rebuilds the rows and commands.
    /// </summary>
    private void ShowStatus()
    {
        _card.Symbol = StatusCardSymbol.None;
        _card.ShowProgress = false;
        _card.ExtraActionContent = null;

        DateTime now = DateTime.Now;
        int interval = SharedConfig.UserSettings.RecommendationIntervalDays;
        // Latest being null means no area has a recorded cleanup. That takes precedence over the
        // due check below.
        bool noneErased = _history.Latest is null;
        bool browserDue = CleanupHistory.IsDue(_history.BrowserData, interval, now);
        bool windowsDue = CleanupHistory.IsDue(_history.WindowsData, interval, now);
        bool freeSpaceDue = CleanupHistory.IsDue(_history.FreeSpaceLatest, interval, now);
        // The card is due as soon as any one of the three areas is past the interval. The recycle
        // bin never makes the card due.
        bool due = browserDue || windowsDue || freeSpaceDue;

        if (noneErased)
        {
            _card.Headline = SafeErase.Resources.Properties.Strings.Status_Traces_Headline_First;
            _card.BodyText = SafeErase.Resources.Properties.Strings.Status_Traces_Body_First;
        }
        else if (due)
        {
            // Days since the last cleanup of each overdue area that has a date. The headline shows
            // the largest. For example, browser data 10 days ago and free space 8 days ago gives
            // 10. If every overdue area has no date, the list is empty and the generic
            // "recommended" headline is used instead.
            List<int> lateness = [.. new DateTime?[] { browserDue ? _history.BrowserData : null, windowsDue ? _history.WindowsData : null, freeSpaceDue ? _history.FreeSpaceLatest : null }.OfType<DateTime>().Select(time => CleanupHistory.DaysSince(time, now))];
            _card.Headline = lateness.Count > 0
                ? string.Format(SafeErase.Resources.Properties.Strings.Status_Traces_Headline_Due,
                    lateness.Max())
                : SafeErase.Resources.Properties.Strings.Status_Traces_Headline_Recommended;
            _card.BodyText = string.Format(SafeErase.Resources.Properties.Strings.Status_Traces_Body_Due, interval);
        }
        else
        {
            // Latest is non-null here, because the noneErased branch caught the null case.
            _card.Headline = string.Format(
                SafeErase.Resources.Properties.Strings.Status_Traces_Headline_Recent,
                RelativeDay(_history.Latest!.Value));
            _card.BodyText = string.Empty;
        }

        _card.SymbolToolTip = _card.Headline;
        // "Learn why" appears only when there is body text, so the recent-cleanup branch with its
        // empty body shows no link.
        _card.BodyActionText = _card.HasBodyText
            ? SafeErase.Resources.Properties.Strings.Status_Action_LearnWhy
            : string.Empty;
        _card.BodyCommand = new RelayCommand(() => new RiskInfoDialog
        {
            Owner = System.Windows.Window.GetWindow(this)
        }.ShowDialog());

        // Rows are flagged as recommended only once something has been erased. On first use the
        // headline already covers everything, and no row gets a warning pill.
        bool head = !noneErased;
        // In Fortress Mode and ValnoLio the browser and Windows rows get no command, matching the
        // locked tiles; the free-space row keeps its command in every mode.
        bool autoQueue = !SharedConfig.IsFortressMode && !SharedConfig.IsValnoLio;

        _card.Rows =
        [
            Row(SafeErase.Resources.Properties.Strings.Status_Row_Browser, _history.BrowserData,
                SafeErase.Resources.Properties.Strings.Status_Pill_NeverErased,
                recommended: head && browserDue, now,
                LastOn(_history.BrowserData),
                !autoQueue ? null : new RelayCommand(
                    () => Navigate(NavTarget.Privacy, PrivacySection.BrowserData))),
            Row(SafeErase.Resources.Properties.Strings.Status_Row_Windows, _history.WindowsData,
                SafeErase.Resources.Properties.Strings.Status_Pill_NeverErased,
                recommended: head && windowsDue, now,
                LastOn(_history.WindowsData),
                !autoQueue ? null : new RelayCommand(
                    () => Navigate(NavTarget.Privacy, PrivacySection.WindowsData))),
            Row(SafeErase.Resources.Properties.Strings.Status_Row_FreeSpace, _history.FreeSpaceLatest,
                SafeErase.Resources.Properties.Strings.Status_Pill_NeverOverwritten,
                recommended: head && freeSpaceDue, now,
                string.Join(" · ", _history.FreeSpace
                    .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(pair => string.Format(
                        SafeErase.Resources.Properties.Strings.Status_Detail_DriveOn,
                        pair.Key, pair.Value.ToString("d")))),
                new RelayCommand(
                    () => Navigate(NavTarget.FreeSpace))),
            RecycleBinRow(_history)
        ];

        _card.PrimaryActionText = SafeErase.Resources.Properties.Strings.Status_Action_EraseTraces;
        _card.PrimaryCommand = new RelayCommand(EraseTraces);
        // The primary button is rendered quietly only when everything is up to date.
        _card.IsPrimaryActionQuiet = !noneErased && !due;
        // The "empty recycle bin" alternative is hidden only when the bin is known to hold zero
        // items. An unknown or null count still offers it.
        _card.Alternatives = _recycleBin is not { Items: 0 }
            ? [new StatusCardActionViewModel
            {
                Text = SafeErase.Resources.Properties.Strings.Tools_RecycleBin_MenuText,
                Command = new RelayCommand(EmptyRecycleBin)
            }] : [];
        _card.MoreActions =
        [
            new StatusCardMenuItemViewModel
            {
                Text = SafeErase.Resources.Properties.Strings.Status_Action_ChangeInterval,
                Command = new RelayCommand(() => MainWindow.Instance?.OpenSettingsDialog("recommendation"))
            }
        ];
        // A zero or negative interval, or a card that is new or due, shows the generic hint
        // instead of a countdown.
        _card.MetaText = noneErased || due || interval <= 0
            ? SafeErase.Resources.Properties.Strings.Status_Hint_EraseTraces
            : string.Format(SafeErase.Resources.Properties.Strings.Status_Hint_NextRecommendation,
                DaysUntilNextRecommendation(_history, interval, now));
    }

    /// <summary>
    /// Builds one history row. The pill reads "today", "yesterday", "n days ago", or the given
    /// never-text when there is no date. A recommended row wraps that text in the recommended
    /// format and switches to the warning tone.
    /// </summary>
    private static StatusCardRowViewModel Row(string label, DateTime? last, string never,
        bool recommended, DateTime now, string detail, RelayCommand? command)
    {
        string day = last is not { } time ? never
            : (CleanupHistory.DaysSince(time, now)) switch
            {
                0 => SafeErase.Resources.Properties.Strings.Status_Pill_Today,
                1 => SafeErase.Resources.Properties.Strings.Status_Pill_Yesterday,
                var days => string.Format(
                    SafeErase.Resources.Properties.Strings.Status_Pill_DaysAgo, days)
            };
        return new StatusCardRowViewModel
        {
            Label = label,
            PillText = recommended
                ? string.Format(SafeErase.Resources.Properties.Strings.Status_Pill_Recommended, day)
                : day,
            Tone = recommended ? PillTone.Warning : PillTone.Neutral,
            DetailText = detail,
            Command = command
        };
    }

    /// <summary>
    /// The recycle bin row has no command and is always neutral. The pill shows "…" before the
    /// first query, an empty string when the query returned null, "empty" for zero items, or the
    /// item count with thousands separators plus the formatted size.
    /// </summary>
    private StatusCardRowViewModel RecycleBinRow(CleanupHistory history)
    {
        // "…" until the first count arrives.
        return new StatusCardRowViewModel
        {
            Label = SafeErase.Resources.Properties.Strings.Status_Row_RecycleBin,
            PillText = !_recycleBinKnown
                ? "…"
                : _recycleBin is not { } info
                    ? ""
                    : info.Items == 0
                        ? SafeErase.Resources.Properties.Strings.Status_Pill_Empty
                        : string.Format(SafeErase.Resources.Properties.Strings.Quick_RecycleBin_Content,
                            info.Items.ToString("#,##0"), EraseJobInfo.FormatSize(info.Bytes)),
            Tone = PillTone.Neutral,
            DetailText = history.RecycleBin is not { } time ? ""
                : string.Format(SafeErase.Resources.Properties.Strings.Status_Detail_BinLastOn,
                    time.ToString("d"))
        };
    }

    /// <summary>
    /// Returns "" for no date, so the row shows no detail line.
    /// </summary>
    private static string LastOn(DateTime? last) =>
        last is not { } time ? ""
            : string.Format(SafeErase.Resources.Properties.Strings.Status_Detail_LastOn,
                time.ToString("d"));

    /// <summary>
    /// Days left until the first area becomes due again, taken as the minimum over the dated areas
    /// of interval minus days since. For example, interval 7, browser data 3 days ago and Windows
    /// data 5 days ago gives min(4, 2) = 2. With no dated area it falls back to the full interval.
    /// </summary>
    private static int DaysUntilNextRecommendation(CleanupHistory history, int interval,
        DateTime now)
    {
        IEnumerable<int> countdowns = new DateTime?[]
        {
            history.BrowserData, history.WindowsData, history.FreeSpaceLatest
        }.OfType<DateTime>().Select(time => interval - CleanupHistory.DaysSince(time, now));
        return countdowns.DefaultIfEmpty(interval).Min();
    }

    /// <summary>
    /// Async void, so a failing query is not caught here. The request number is taken before the
    /// await so that only the newest call writes its result.
    /// </summary>
    private async void RefreshRecycleBin()
    {
        int request = ++_recycleBinRequest;
        (long Items, long Bytes)? info =
            await Task.Run(QuickErase.RecycleBinInfo.Query);
        if (request != _recycleBinRequest)
        {
            return;
        }

        _recycleBin = info;
        _recycleBinKnown = true;
        // Repaints the whole card so the recycle bin row and the "empty" alternative match the new
        // count.
        ShowStatus();
    }

    /// <summary>
    /// The "erase traces" action: opens the traces dialog for browser, Windows,
    /// recycle bin and free-space selection, applies it to the task queue and
    /// starts the cleanup.
    /// </summary>
    private async void EraseTraces()
    {
        // Both awaits must finish before the warnings and the plan, because the plan's task lists
        // come from the task instances created here.
        await MainWindow.WaitForBackgroundInitializationAsync();
        await Function.Tasks.TaskInstances.EnsureWindowsAndInternetTasksAsync();
        if (!EraseWarnings.MayStartErase())
        {
            return;
        }

        var history = _history;
        (long Items, long Bytes)? recycleBin = _recycleBinKnown
            ? _recycleBin
            : await Task.Run(QuickErase.RecycleBinInfo.Query);
        var plan = TracesPlan.Create(history, recycleBin);
        using (new WaitCursor())
        {
            // Free-space drive detection runs off the UI thread behind a wait cursor, before the
            // dialog that lists the drives is shown.
            await Task.Run(plan.LoadFreeSpaceDrives);
        }

        EraseMethod method = SharedConfig.UserSettings.StdMethod;
        var dialog = new TracesDialog(plan, new Function.Utilities.Constants.TMethod(method).Name, DateTime.Now)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        // Cancelling the dialog returns before the shared queue is touched, so an earlier queue
        // stays as it was.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var selection = dialog.Selection;
        var tasks = new List<Function.Tasks.BaseTask>();
        if (selection.Contains(TracesArea.BrowserData))
        {
            tasks.AddRange(plan.BrowserTasks);
        }
        if (selection.Contains(TracesArea.WindowsData))
        {
            tasks.AddRange(plan.WindowsTasks);
        }
        if (selection.Contains(TracesArea.RecycleBin))
        {
            tasks.Add(Function.Tasks.DeleteRecyclerTask.Instance);
        }

        // The queue is shared, so it is cleared first to drop tasks left by another page. Free
        // space is added last, through QueueFreeSpace.
        Function.Tasks.TasksToExecute.Clear();
        foreach (var task in tasks)
        {
            Function.Tasks.TasksToExecute.Add(task);
        }
        bool freeSpaceQueued = selection.Contains(TracesArea.FreeSpace) &&
            QueueFreeSpace(plan);
        // For example, when free space is the only selection and QueueFreeSpace declines, nothing
        // is queued and nothing starts.
        if (Function.Tasks.TasksToExecute.Count == 0)
        {
            return;
        }

        // Declining to close running programs or cancelling the warnings empties the queue again,
        // so no half-built job stays behind for another page.
        if (!await Privacy.PrivacyView.CloseRunningProgramsAsync(tasks) ||
            !EraseWarnings.Show())
        {
            Function.Tasks.TasksToExecute.Clear();
            return;
        }

        // With free space queued, the SSD check of the local data folders is skipped.
        bool wipeOnSsd = !freeSpaceQueued && await EraseJobInfo.AreTraceFoldersOnSsdAsync();

        // The erase method is read once before the dialog, so the dialog's method name and the
        // started job use the same value.
        MainWindow.Instance?.StartEraseOperation(new(method, wipeOnSsd));
    }

    /// <summary>
    /// Queues the plan's free-space drives for the pass. Returns false when the
    /// task is unavailable, has no drives or is disabled.
    /// </summary>
    private static bool QueueFreeSpace(TracesPlan plan)
    {
        // Uses the shared task instance, so its target list is replaced rather than extended on
        // each call.
        var part = Function.Tasks.FreeSpaceWipingTask.Instance;
        if (part?.UserSelectedEraseTargets is null || plan.FreeSpaceDrives.Count == 0)
        {
            return false;
        }

        // The enabled state is refreshed just before the check, because rights or policy may
        // differ from when the task was created.
        part.UpdateEnabledState();
        if (!part.Enabled)
        {
            Shared.Lib.Base.Logging.Internals.Log?.Info(
                $"Erase traces: free space skipped, task is disabled by missing rights or by policy (IsAdmin={Function.Utilities.Common.CommonUtilities.UserIsAdministrator})");
            return false;
        }

        part.UserSelectedEraseTargets.Clear();
        foreach (var drive in plan.FreeSpaceDrives)
        {
            part.UserSelectedEraseTargets.Add(drive);
        }

        // If the queue refuses the task, its targets are cleared so the shared instance does not
        // carry drives into a later run.
        if (!Function.Tasks.TasksToExecute.Add(part))
        {
            part.UserSelectedEraseTargets.Clear();
            return false;
        }
        return true;
    }

    /// <summary>
    /// The status card's extra button: permanently deletes the recycle bin.
    /// </summary>
    private async void EmptyRecycleBin()
    {
        // The same pre-erase gate as EraseTraces is checked before any query or dialog.
        if (!EraseWarnings.MayStartErase())
        {
            return;
        }

        (long Items, long Bytes)? info = await Task.Run(QuickErase.RecycleBinInfo.Query);
        // A known-empty bin only shows a message. The cached count is updated and the card
        // repainted, which hides this action.
        if (info is { Items: 0 })
        {
            MessageBoxEx.Show(SafeErase.Resources.Properties.Strings.Quick_RecycleBin_Empty,
                SafeErase.Resources.Properties.Strings.Tools_RecycleBin_MenuText,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information, false);
            _recycleBin = info;
            ShowStatus();
            return;
        }

        EraseMethod method = SharedConfig.UserSettings.StdMethod;
        // A null count, meaning the query gave no result, is passed on to the dialog unchanged.
        var dialog = new RecycleBinDialog(info, method)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The recycle bin task instance is ensured after the dialog and before it is queued.
        await Function.Tasks.TaskInstances.EnsureWindowsTasksAsync();

        Function.Tasks.TasksToExecute.Clear();
        // The queue holds only the recycle bin task. A refused add or cancelled warnings leaves it
        // empty.
        if (!Function.Tasks.TasksToExecute.Add(Function.Tasks.DeleteRecyclerTask.Instance) ||
            !EraseWarnings.Show())
        {
            Function.Tasks.TasksToExecute.Clear();
            return;
        }

        MainWindow.Instance?.StartEraseOperation(
            new(method, await EraseJobInfo.AreTraceFoldersOnSsdAsync()));
    }

    /// <summary>
    /// Shows the newest cleanup report (if any) in the status card, reading the
    /// report directory off the UI thread so page navigation stays instant.
    /// </summary>
    private async void ShowLastCleanup(Action<string> show)
    {
        // Clearing the line first keeps the previous visit's text from showing while the report
        // directory is read.
        int request = ++_lastCleanupRequest;
        show(string.Empty);
        string text = await Task.Run(LastCleanupText);
        if (request == _lastCleanupRequest)
        {
            show(text);
        }
    }

    /// <summary>
    /// The newest cleanup report, e.g. "Last cleanup: 14.08.2025 14:32 (Internet cache,
    /// …) - successful"; empty when no report exists.
    /// </summary>
    private static string LastCleanupText()
    {
        // Any failure while reading reports is logged, and the line is left empty instead of
        // breaking the page.
        try
        {
            // Analysis reports are skipped. The newest remaining report by creation date is used.
            var report = Function.Reporting.Xml.XmlReportLite.GetAllReports()
                .Where(report => !report.IsAnalyse)
                .OrderByDescending(report => report.CreationDate)
                .FirstOrDefault();
            if (report is null)
            {
                return string.Empty;
            }

            // At most the first two task names are listed, joined with commas.
            string tasks = report.XmlReportTasks.Count > 0
                ? string.Join(", ", report.XmlReportTasks.Take(2))
                : string.Empty;
            // Any status other than success, warning or failed, including values added later, is
            // shown as aborted.
            string status = report.ReportStatus switch
            {
                Function.Reporting.Xml.XmlReportStatus.Success =>
                    SafeErase.Resources.Properties.Strings.Status_Cleanup_Success,
                Function.Reporting.Xml.XmlReportStatus.WithWarning =>
                    SafeErase.Resources.Properties.Strings.Status_Cleanup_Warnings,
                Function.Reporting.Xml.XmlReportStatus.Failed =>
                    SafeErase.Resources.Properties.Strings.Status_Cleanup_Failed,
                _ => SafeErase.Resources.Properties.Strings.Status_Cleanup_Aborted
            };
            return string.Format(SafeErase.Resources.Properties.Strings.Status_LastCleanup,
                report.CreationDate.ToString("g"), tasks, status);
        }
        catch (Exception e)
        {
            Function.Utilities.Common.CommonUtilities.LogException(e);
            return string.Empty;
        }
    }

    /// <summary>
    /// "today", "yesterday" or "n days ago" for a past date, localized.
    /// </summary>
    private static string RelativeDay(DateTime time)
    {
        // Compares calendar dates, not elapsed hours. A date in the future gives a negative day
        // count, which the first arm shows as "today".
        TimeSpan age = DateTime.Today - time.Date;
        return age.Days switch
        {
            <= 0 => SafeErase.Resources.Properties.Strings.Status_Relative_Today,
            1 => SafeErase.Resources.Properties.Strings.Status_Relative_Yesterday,
            _ => string.Format(SafeErase.Resources.Properties.Strings.Status_Relative_Days, age.Days)
        };
    }

    /// <summary>
    /// The third argument is always false for every navigation from this page.
    /// </summary>
    private static void Navigate(NavTarget target, object? parameter = null) =>
        MainWindow.Instance?.NavigateTo(target, parameter, false);

    /// <summary>
    /// Rebuilds the action tiles.
    /// </summary>
    private void BuildTiles()
    {
        // Clearing and re-adding means repeated calls never duplicate tiles. The order added here
        // is the order shown.
        _tiles.Clear();

        // The icon string holds two pack URIs separated by "|". It is passed to UiIcons.Get as one
        // string.
        _tiles.Add(Tile("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/files-56.png|pack://application:,,,/;component/Resources/artwork/ui22/tiles/erase-overlay-56.png",
            SafeErase.Resources.Properties.Strings.Tile_FilesFolders,
            SafeErase.Resources.Properties.Strings.Tile_FilesFolders_Desc,
            () => Navigate(NavTarget.FilesFolders)));

        _tiles.Add(EraseTile("pack://application:,,,/;component/Resources/artwork/tiles/delfreespace.png",
            SafeErase.Resources.Properties.Strings.Tile_FreeSpace,
            SafeErase.Resources.Properties.Strings.Tile_FreeSpace_Desc,
            NavTarget.FreeSpace, freeSpace: true));

        _tiles.Add(EraseTile("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/drive-56.png|pack://application:,,,/;component/Resources/artwork/ui22/tiles/erase-overlay-56.png",
            SafeErase.Resources.Properties.Strings.Tile_Drives,
            SafeErase.Resources.Properties.Strings.Tile_Drives_Desc,
            NavTarget.Drives, freeSpace: false));

        // Browser and Windows data are locked in Fortress Mode and ValnoLio. The
        // tiles stay visible but disabled, and the tooltip explains why.
        bool unlocked = !SharedConfig.IsFortressMode && !SharedConfig.IsValnoLio;
        var browser = Tile("pack://application:,,,/;component/Resources/artwork/tiles/delbrowser.png",
            SafeErase.Resources.Properties.Strings.Tile_BrowserData,
            SafeErase.Resources.Properties.Strings.Tile_BrowserData_Desc,
            () => Navigate(NavTarget.Privacy, PrivacySection.BrowserData));
        var windows = Tile("pack://application:,,,/;component/Resources/artwork/tiles/delwin.png",
            SafeErase.Resources.Properties.Strings.Tile_WindowsData,
            SafeErase.Resources.Properties.Strings.Tile_WindowsData_Desc,
            () => Navigate(NavTarget.Privacy, PrivacySection.WindowsData));
        // Locked tiles stay in the grid. Disabling them and setting the tooltip is the only
        // difference from the unlocked case.
        if (!unlocked)
        {
            browser.IsEnabled = windows.IsEnabled = false;
            browser.ToolTip = windows.ToolTip = SafeErase.Resources.Properties.Strings.Tile_Locked_FortressMode;
        }
        _tiles.Add(browser);
        _tiles.Add(windows);

        _tiles.Add(Tile("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/pc-56.png|pack://application:,,,/;component/Resources/artwork/ui22/tiles/erase-overlay-56.png",
            SafeErase.Resources.Properties.Strings.Tile_TotalErase,
            SafeErase.Resources.Properties.Strings.Tile_TotalErase_Desc,
            () => Navigate(NavTarget.FortressMode)));
    }

    /// <summary>
    /// Wraps the action in a RelayCommand. Locking a tile is left to the caller, through IsEnabled
    /// or ToolTip.
    /// </summary>
    private static ActionCardViewModel Tile(string icon, string title, string description,
        Action action) => new()
        {
            Icon = UiIcons.Get(icon),
            Title = title,
            Description = description,
            Command = new RelayCommand(action)
        };

    /// <summary>
    /// Builds the "free space" or "drives" tile with the current erase lock: a trial
    /// lock marks the tile as trial-restricted, a missing administrator right gets
    /// an explanatory tooltip.
    /// </summary>
    private static ActionCardViewModel EraseTile(string icon, string title, string description,
        NavTarget target, bool freeSpace)
    {
        var tile = Tile(icon, title, description, () => Navigate(target));
        // Only the trial and administrator locks change the tile. Any other result leaves it
        // enabled with no tooltip.
        switch (MelsaRa.SafeErase.WinApp.UI.Controls.FeatureLockedPanel.GetEraseLock(freeSpace))
        {
            case MelsaRa.SafeErase.WinApp.UI.Controls.FeatureLock.Trial:
                tile.IsTrialRestricted = true;
                break;
            case MelsaRa.SafeErase.WinApp.UI.Controls.FeatureLock.NotAdministrator:
                tile.ToolTip = SafeErase.Resources.Properties.Strings.FeatureLocked_Admin;
                break;
        }
        return tile;
    }
}
