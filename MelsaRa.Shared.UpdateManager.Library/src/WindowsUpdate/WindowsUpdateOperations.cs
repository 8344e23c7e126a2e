/*
 * Runs the Windows Update search, download, install, hide and unhide operations and reads the
 * update history, all through one agent session that is created on first use. `_sync` guards the
 * session, the per-scope search caches and the map of updates found by targeted searches. Search
 * fills the cache of its scope. The other operations resolve each update id through those caches,
 * falling back to an offline and then an online search for that id, and write back flags such as
 * downloaded, installed, hidden or licence accepted so the next operation sees them. Download
 * sends every update that passes the shared checks in one job, while Install and the hide
 * operations walk their ids one at a time through a `BatchRun` and stop early on a stop request or
 * a fatal failure. Dispose marks the object disposed, releases each cached COM object once on the
 * worker apartment, then disposes the session.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>
/// The Windows Update workflow on top of the Windows Update Agent: one cached session and a cache
/// of the last search per scope.
/// </summary>
internal sealed partial class WindowsUpdateOperations : IDisposable
{
    /// <summary>The operating system service behind the agent; reported when it is disabled.</summary>
    internal const string ServiceName = "wuauserv";

    /// <summary>Page size of the iterative history query.</summary>
    private const int HistoryPageSize = 200;

    /// <summary>Share of one item reserved for its download when downloading and installing together.</summary>
    private const double DownloadShareOfItem = 0.5;

    /// <summary>
    /// `TryGetCached` walks the scope caches in this order, so an id cached under both Available
    /// and Installed resolves to the Available handle; `_resolved` is consulted only after all
    /// three miss.
    /// </summary>
    private static readonly WuSearchScope[] CacheLookupOrder = [WuSearchScope.Available, WuSearchScope.Hidden, WuSearchScope.Installed];

    /// <summary>
    /// Builds the agent session on the first `GetAgent` call, and builds it again after
    /// `ForgetAgent` has dropped it.
    /// </summary>
    private readonly IWindowsUpdateAgentFactory _factory;
    /// <summary>
    /// Handed to the factory every time a session is created; the constructor rejects null, empty
    /// or whitespace values.
    /// </summary>
    private readonly string _clientApplicationId;
    /// <summary>
    /// Supplies the `SearchedUtc` timestamp of each search result.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>Guards the session, the caches and <see cref="_disposed"/>.</summary>
    private readonly object _sync = new();

    // The caches carry the COM objects of the searches; an update is looked up by its update id.
    private readonly Dictionary<WuSearchScope, Dictionary<string, WuUpdateHandle>> _searchCaches = [];
    /// <summary>
    /// Holds updates found by the targeted search in `Resolve`, keyed by the requested id without
    /// regard to case. `ReplaceCache` leaves it untouched, while `ForgetAgent` and `Dispose` clear
    /// it.
    /// </summary>
    private readonly Dictionary<string, WuUpdateHandle> _resolved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null until the first `GetAgent` call, and null again after `ForgetAgent` or `Dispose`.
    /// </summary>
    private IWindowsUpdateAgent? _agent;
    /// <summary>
    /// Once true, `GetAgent`, `ReplaceCache` and the store in `Resolve` throw
    /// `ObjectDisposedException`, and `Dispose` returns at once.
    /// </summary>
    private bool _disposed;

    internal WindowsUpdateOperations(IWindowsUpdateAgentFactory factory, string clientApplicationId, TimeProvider time)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        ArgumentException.ThrowIfNullOrWhiteSpace(clientApplicationId);
        _clientApplicationId = clientApplicationId;
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <summary>
    /// Reports a missing agent as data rather than throwing. A disabled service, or any failure
    /// other than `ObjectDisposedException`, becomes a status with `IsAvailable` false and a
    /// localized reason. The policy values read at the start are reported in every case.
    /// </summary>
    internal WuStatus GetStatus(IWindowsUpdateHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        IPackageBatchHost batch = host.Batch;
        (bool usesManagedServer, string? managedServerUrl) = WuPolicyReader.Read(batch.SystemEnvironment);

        // The service check runs before `GetAgent`, so a disabled service never causes a session
        // to be created.
        if (batch.SystemEnvironment.IsServiceDisabled(ServiceName))
        {
            Logging.Internals.Log?.Info("Windows Update status: the service {0} is disabled.", ServiceName);
            return Unavailable(batch.Text("Wu_ServiceDisabled"));
        }

        try
        {
            IWindowsUpdateAgent agent = GetAgent();
            // All three agent properties are read inside one `CallAgent` delegate, so they form a
            // single agent call.
            WuStatus status = CallAgent(() => new WuStatus
            {
                IsAvailable = true,
                AgentVersion = agent.AgentVersion,
                RestartRequired = agent.SystemRebootRequired,
                InstallerBusy = agent.IsInstallerBusy,
                UsesManagedServer = usesManagedServer,
                ManagedServerUrl = managedServerUrl,
            });
            Logging.Internals.Log?.Info(
                $"Windows Update status: agent {status.AgentVersion}, restart required {status.RestartRequired}, installer busy {status.InstallerBusy}, " +
                $"managed server {(status.UsesManagedServer ? status.ManagedServerUrl : "no")}.");
            return status;
        }
        catch (Exception exception) when (exception is not ObjectDisposedException)
        {
            (string messageKey, string[] messageArgs) = DescribeException(exception);
            // `ObjectDisposedException` is kept out of the filter above, so a call after `Dispose`
            // throws instead of reporting an unavailable agent; every other failure is logged with
            // the message key chosen by `DescribeException`.
            Logging.Internals.Log?.Warning(exception, "Windows Update status: the agent is not available ({0})", messageKey);
            return Unavailable(batch.Text(messageKey, messageArgs));
        }

        // Captures the policy values, so even an unavailable status still tells whether a managed
        // server is configured and which one.
        WuStatus Unavailable(string reason) => new()
        {
            IsAvailable = false,
            UnavailableReason = reason,
            UsesManagedServer = usesManagedServer,
            ManagedServerUrl = managedServerUrl,
        };
    }

    /// <summary>
    /// Builds criteria from the options and runs one agent search on the given server, or on
    /// `WuServer.Default` when none is set. Duplicate update ids are then removed before the
    /// handles become the cache of `options.Scope`. Progress is reported as one step that moves
    /// from 0 to 1.
    /// </summary>
    internal WuSearchResult Search(IWindowsUpdateHost host, WuSearchOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(options);
        IPackageBatchHost batch = host.Batch;
        var criteria = WuCriteria.Build(options);

        batch.RaiseStepChanged(1, 1, batch.Text("Step_Searching"));
        batch.RaiseProgress(0);

        IWindowsUpdateAgent agent = GetAgent();
        // For example, two handles whose ids differ only in case come back as one: the first is
        // kept, and the COM reference of the second is released inside `Distinct`.
        List<WuUpdateHandle> handles = Distinct(CallAgent(() => agent.Search(criteria, options.Server ?? WuServer.Default, options.Online, cancellationToken)));

        // Read after the search, so the result reports the state the search left behind.
        var rebootRequired = ReadSystemRebootRequired();

        // The cache is replaced only after the search succeeded, so a search that throws leaves
        // the earlier cache of that scope in place; `ReplaceCache` throws if the object was
        // disposed meanwhile.
        ReplaceCache(options.Scope, handles);
        batch.RaiseProgress(1);

        // `Updates` keeps the order of the deduplicated handles, which is the order the agent
        // returned minus the dropped duplicates.
        return new WuSearchResult
        {
            Updates = handles.Select(handle => handle.Data).ToArray(),
            Options = options,
            Criteria = criteria,
            SearchedUtc = _time.GetUtcNow(),
            SystemRestartRequired = rebootRequired,
        };
    }

    /// <summary>
    /// Returns one result per requested id, in input order. Each id is first resolved and passed
    /// through `CheckBeforeTransfer`. Ids that end there complete at once, and the rest go to
    /// `DownloadPending` as one job. Cancellation is checked before each id and propagates as
    /// `OperationCanceledException`.
    /// </summary>
    internal WuDownloadResult Download(IWindowsUpdateHost host, IReadOnlyList<string> updateIds, WuInstallOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(updateIds);
        ArgumentNullException.ThrowIfNull(options);
        IPackageBatchHost batch = host.Batch;
        var count = updateIds.Count;
        // Filled by position; any slot still null at the end becomes a generic `OperationFailed`
        // row.
        var results = new OperationItemResult[count];
        List<(int Position, WuUpdateHandle Handle)> pending = [];

        IWindowsUpdateAgent agent = GetAgent();
        // Set from the first exception whose error code marks the agent as disconnected; from then
        // on every later id fails with that same exception.
        Exception? agentLost = null;

        for (var index = 0; index < count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = updateIds[index];
            // The 1-based position used in the step text, e.g. the third id reports step 3 of
            // `count`.
            var step = index + 1;

            // Once the agent is gone every remaining update fails the same way. Answering it
            // locally spares a search and a COM call that already know they cannot succeed.
            if (agentLost is not null)
            {
                FailLocally(index, Failure(batch, id, null, agentLost).Result);
                continue;
            }

            WuUpdateHandle? handle = null;
            ItemCompletion? local;

            try
            {
                // The callback raises the searching step only when `Resolve` actually searches,
                // which happens after a cache miss on an id that parses as a GUID.
                handle = Resolve(agent, id, cancellationToken, () => batch.RaiseStepChanged(step, count, batch.Text("Step_Searching")));
                // A resolved handle goes through the shared checks, which may accept the licence
                // and replace `handle` through the `ref` argument; a null result means the id
                // still needs a transfer.
                local = handle is null
                    ? NotFound(batch, id)
                    : CheckBeforeTransfer(host, agent, id, ref handle, options, downloadOnly: true);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // `OperationCanceledException` is left uncaught so cancellation ends the whole
                // call; any other exception becomes a failed row carrying the update data when
                // resolution got that far.
                local = Failure(batch, id, handle?.Data, exception);
                // Only an error code that `WuaErrors` classifies as a disconnected agent flips the
                // loop into local failure; any other error affects just this id.
                if (WuaErrors.TryGetErrorCode(exception) is { } errorCode && WuaErrors.IsAgentDisconnected(errorCode))
                {
                    agentLost = exception;
                }
            }

            if (local is not null)
            {
                FailLocally(index, local.Result);
            }
            else
            {
                // Reached only when `CheckBeforeTransfer` returned null, which needs a resolved
                // handle, so `handle` is never null here.
                pending.Add((index, handle!));
            }
        }

        // Updates that were queued before the session was lost fail with the same exception, and
        // no job is started on the lost agent.
        if (agentLost is not null)
        {
            foreach ((int position, WuUpdateHandle handle) in pending)
            {
                FailLocally(position, Failure(batch, updateIds[position], handle.Data, agentLost).Result);
            }

            // No job ran, so progress is completed directly.
            batch.RaiseProgress(1);
        }
        else if (pending.Count > 0)
        {
            // `DownloadPending` writes into `results` at each pending item's original position and
            // raises the item events itself.
            DownloadPending(batch, agent, updateIds, pending, results, cancellationToken);
        }
        else
        {
            // Nothing is pending, because the id list was empty or every id ended locally, so
            // progress is only completed.
            batch.RaiseProgress(1);
        }

        // Turns any slot the steps above left empty into a failed `OperationFailed` row for that
        // id.
        OperationItemResult[] items = results.Select((result, index) => result ?? new OperationItemResult
        {
            Item = updateIds[index],
            Outcome = ItemOutcome.Failed,
            Message = batch.Text("OperationFailed"),
            MessageKey = "OperationFailed",
        }).ToArray();

        // `All` over an empty array is true, so an empty id list reports `AllDownloaded`; an id
        // that is already installed yields `AlreadyInstalled` and makes it false.
        return new WuDownloadResult { Items = items, AllDownloaded = items.All(item => item.Outcome == ItemOutcome.Succeeded) };

        // Raises the started and completed events as a pair, then stores and logs the row, for ids
        // that never reach the job.
        void FailLocally(int index, OperationItemResult result)
        {
            batch.RaiseItemStarted(updateIds[index]);
            results[index] = result;
            batch.RaiseItemCompleted(result);
            LogDownloadItem(result);
        }
    }

    /// <summary>
    /// Reads both flags in one agent call, creating the session if none exists yet.
    /// </summary>
    internal (bool Busy, bool RebootPending) ReadInstallerState()
    {
        IWindowsUpdateAgent agent = GetAgent();
        return CallAgent(() => (agent.IsInstallerBusy, agent.RebootRequiredBeforeInstallation));
    }

    /// <summary>
    /// Installs the ids one at a time; `heldLock` is passed only to the live package snapshots.
    /// Each id goes through `BeginItem`, `InstallItem` and `CompleteItem` on the run. A stop
    /// request seen before an id skips the rest as cancelled, and a fatal completion records the
    /// stop reason and skips the ids after it.
    /// </summary>
    internal BatchResult Install(
        IWindowsUpdateHost host,
        IDisposable heldLock,
        IReadOnlyList<string> updateIds,
        WuInstallOptions options,
        CancellationToken stopToken,
        Stopwatch stopwatch)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(heldLock);
        ArgumentNullException.ThrowIfNull(updateIds);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(stopwatch);

        IWindowsUpdateAgent agent = GetAgent();
        // Sized to the full id list, so skipped ids still take their places in the batch.
        var run = new BatchRun(host.Batch, UpdateTarget.Live, OperationType.WindowsUpdateInstall, updateIds.Count);

        // The snapshot taken after the last installation, reused as the baseline of the next one.
        PackageSnapshot? baseline = null;

        for (var index = 0; index < updateIds.Count; index++)
        {
            // A stop request skips the remaining updates.
            if (stopToken.IsCancellationRequested)
            {
                // The stop token is checked only here, between items; `InstallItem` searches and
                // transfers with `CancellationToken.None`, so an item that has begun always runs
                // to its end.
                Logging.Internals.Log?.Info($"{run.Operation} batch {run.BatchId}: stop requested before update {index + 1} of {updateIds.Count}.");
                // Starts at `index` because the current id has not begun, e.g. a stop before the
                // second of four ids describes ids two to four.
                run.SkipRemaining(DescribeRemaining(updateIds, index), "Operation_Skipped_AfterCancel", remainingCancelled: true);
                break;
            }

            var id = updateIds[index];
            run.BeginItem(id);

            // `baseline` is passed by reference: `InstallItem` consumes it as the "before"
            // snapshot and leaves the "after" snapshot for the next id.
            ItemCompletion completion = InstallItem(host, agent, run, heldLock, id, options, ref baseline);
            OperationItemResult result = run.CompleteItem(completion);
            LogItem(run, result);

            if (completion.IsFatal)
            {
                // The explicit stop message and code take precedence; otherwise the item's own
                // message and error code name the stop.
                run.SetStopReason(completion.StopMessage ?? result.Message, completion.StopErrorCode ?? result.ErrorCode);
                // Starts at `index + 1` because the current id is already completed.
                run.SkipRemaining(DescribeRemaining(updateIds, index + 1), "Dism_BatchStopped");
                break;
            }
        }

        // The system flag is read only when no item asked for a restart, and a failed read counts
        // as no restart.
        var rebootRequired = run.Items.Any(item => item.RebootRequired) || ReadSystemRebootRequired();
        return Complete(run, stopwatch, rebootRequired);
    }

    /// <summary>
    /// Applies the same hidden value to every id and completes the run without a restart, since
    /// hiding never installs anything.
    /// </summary>
    internal BatchResult SetHidden(
        IWindowsUpdateHost host,
        IReadOnlyList<string> updateIds,
        bool hidden,
        CancellationToken stopToken,
        Stopwatch stopwatch)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(updateIds);
        ArgumentNullException.ThrowIfNull(stopwatch);

        var run = new BatchRun(host.Batch, UpdateTarget.Live, hidden ? OperationType.WindowsUpdateHide : OperationType.WindowsUpdateUnhide, updateIds.Count);
        // The bool result is not needed here; the run already records a stop or a skip.
        ExecuteHideItems(host, run, updateIds.Select(id => new WuHideItem(id, hidden)).ToArray(), stopToken);
        return Complete(run, stopwatch, false);
    }

    /// <summary>
    /// Returns true when every item ran without a stop request or a fatal completion, and false
    /// after the remaining items were skipped. The caller owns the run and completes it. The log
    /// numbers updates by the run's position and item count, not by the local index.
    /// </summary>
    internal bool ExecuteHideItems(
        IWindowsUpdateHost host,
        BatchRun run,
        IReadOnlyList<WuHideItem> items,
        CancellationToken stopToken)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(items);
        // An empty list succeeds without creating an agent session.
        if (items.Count == 0)
        {
            return true;
        }

        IWindowsUpdateAgent agent = GetAgent();

        for (var index = 0; index < items.Count; index++)
        {
            if (stopToken.IsCancellationRequested)
            {
                Logging.Internals.Log?.Info($"{run.Operation} batch {run.BatchId}: stop requested before update {run.Position + 1} of {run.ItemCount}.");
                // `Skip(index)` includes the current item, which has not begun.
                run.SkipRemaining(DescribeRemaining(items.Skip(index)), "Operation_Skipped_AfterCancel", remainingCancelled: true);
                return false;
            }

            WuHideItem target = items[index];
            run.BeginItem(target.UpdateId);

            ItemCompletion completion = HideItem(host, agent, run, target);
            OperationItemResult result = run.CompleteItem(completion);
            LogItem(run, result);

            if (completion.IsFatal)
            {
                run.SetStopReason(completion.StopMessage ?? result.Message, completion.StopErrorCode ?? result.ErrorCode);
                // `Skip(index + 1)` leaves out the current item, which has already completed.
                run.SkipRemaining(DescribeRemaining(items.Skip(index + 1)), "Dism_BatchStopped");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads at most `maxEntries` history entries in pages of `HistoryPageSize`, e.g. a count of
    /// 450 with a limit of 1000 queries 0–199, 200–399 and 400–449. A negative count is treated as
    /// zero, giving an empty list. Each entry is then completed with its KB reference, normalized
    /// id and error text.
    /// </summary>
    internal IReadOnlyList<WuHistoryEntry> GetHistory(IWindowsUpdateHost host, int maxEntries, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxEntries, 1);
        cancellationToken.ThrowIfCancellationRequested();

        IWindowsUpdateAgent agent = GetAgent();
        var total = Math.Min(Math.Max(CallAgent(agent.GetTotalHistoryCount), 0), maxEntries);
        List<WuHistoryEntry> entries = new(total);

        for (var start = 0; start < total; start += HistoryPageSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The page start and size are copied into locals that the lambda captures.
            var pageStart = start;
            var take = Math.Min(HistoryPageSize, total - start);
            IReadOnlyList<WuHistoryEntry> page = CallAgent(() => agent.QueryHistory(pageStart, take));
            // An empty page ends the loop early, so fewer entries than `total` can come back.
            if (page.Count == 0)
            {
                break;
            }

            entries.AddRange(page);
        }

        return entries.Select(entry => CompleteHistoryEntry(host.Batch, entry)).ToArray();
    }

    /// <summary>
    /// Can be called more than once; only the first call does anything. The state is taken and
    /// cleared under the lock, while the COM objects and the session are released outside it.
    /// </summary>
    public void Dispose()
    {
        List<object> comObjects;
        IWindowsUpdateAgent? agent;

        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            agent = _agent;
            _agent = null;
            // Collected before the caches are cleared, since clearing drops the only references
            // this object holds.
            comObjects = CollectCachedComObjects();
            _searchCaches.Clear();
            _resolved.Clear();
        }

        if (comObjects.Count > 0)
        {
            // The cached COM objects are released on the apartment owned for the purpose.
            WuaApartment.Run(() => comObjects.ForEach(WuaComObjects.Release));
        }

        // The session itself is released on the caller's thread.
        DisposeQuietly(agent);
    }

    /// <summary>
    /// Downloads the pending updates in one job and records one result per update.
    /// </summary>
    private void DownloadPending(
        IPackageBatchHost batch,
        IWindowsUpdateAgent agent,
        IReadOnlyList<string> updateIds,
        List<(int Position, WuUpdateHandle Handle)> pending,
        OperationItemResult?[] results,
        CancellationToken cancellationToken)
    {
        var count = updateIds.Count;
        // The whole job is one progress item, so the job's percentage drives the overall progress
        // directly.
        BatchProgress progress = new(batch.RaiseProgress, itemCount: 1);
        progress.BeginItem(0);

        // One flag per pending position, so each update raises `ItemStarted` and its step text
        // exactly once.
        var started = new bool[pending.Count];
        // The highest pending position started so far; -1 until the first one.
        var current = -1;

        void EnsureStarted(int position)
        {
            if (started[position])
            {
                return;
            }

            started[position] = true;
            var (index, handle) = pending[position];
            batch.RaiseItemStarted(updateIds[index]);
            batch.RaiseStepChanged(index + 1, count, batch.Text("Step_Downloading", Display(handle.Data)));
        }

        // Starts every position from `current + 1` through `position` in order. For example, with
        // `current` at 0 a report for index 3 starts 1, 2 and 3, and a later report for index 2
        // starts nothing.
        void StartThrough(int position)
        {
            for (var entry = current + 1; entry <= position; entry++)
            {
                EnsureStarted(entry);
            }

            current = Math.Max(current, position);
        }

        // The first update is shown as started before the job begins, so its step text is visible
        // while the job spins up.
        StartThrough(0);

        var handles = pending.Select(entry => entry.Handle).ToArray();
        Logging.Internals.Log?.Info($"Windows Update download: {handles.Length} update(s) in one job.");
        IReadOnlyList<WuItemResult> transfer;
        try
        {
            transfer = CallAgent(() => agent.Download(handles, report =>
            {
                // Clamping keeps agent indices inside the pending list, e.g. with three pending
                // updates an index of 5 becomes 2 and -1 becomes 0.
                StartThrough(Math.Clamp(report.CurrentIndex, 0, pending.Count - 1));
                progress.ReportPhase(ToFraction(report.PercentComplete));
            }, cancellationToken));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A job that threw fails every pending update with the same exception.
            for (var position = 0; position < pending.Count; position++)
            {
                // Every pending update gets the same failure, and `StartThrough` guarantees its
                // started event precedes its completed event.
                var (index, handle) = pending[position];
                OperationItemResult failed = Failure(batch, updateIds[index], handle.Data, exception).Result;
                StartThrough(position);
                results[index] = failed;
                batch.RaiseItemCompleted(failed);
                LogDownloadItem(failed);
            }

            progress.Complete();
            return;
        }

        // An aborted remainder under a cancel token means the caller cancelled. A failed
        // remainder becomes a failure row per update below.
        if (cancellationToken.IsCancellationRequested && transfer.Any(result => result.ResultCode == WuResultCode.Aborted))
        {
            // The results are left unset and the exception leaves `Download`; when cancellation
            // was not requested, aborted rows instead become `Cancelled` rows in the loop below.
            throw new OperationCanceledException(cancellationToken);
        }

        for (var position = 0; position < pending.Count; position++)
        {
            var (index, handle) = pending[position];
            // Agent results line up with the pending list by position; a missing entry maps to
            // `Wu_NotDownloaded`.
            WuItemResult? item = position < transfer.Count ? transfer[position] : null;
            OperationItemResult result = MapDownloadResult(batch, updateIds[index], handle.Data, item);
            if (result.IsSuccess)
            {
                // Marks the cached handle as downloaded, so a later `CheckBeforeTransfer` with
                // `downloadOnly` reports it as done without a second transfer.
                UpdateCached(handle, data => data with { IsDownloaded = true });
            }

            StartThrough(position);
            results[index] = result;
            batch.RaiseItemCompleted(result);
            LogDownloadItem(result);
        }

        progress.Complete();
    }

    /// <summary>
    /// Resolves, checks, downloads if needed and installs one update, and returns its completion.
    /// Any exception becomes a failure completion. When a download is needed it fills the first
    /// half of the item's progress and the installation the rest; otherwise the installation fills
    /// all of it.
    /// </summary>
    private ItemCompletion InstallItem(
        IWindowsUpdateHost host,
        IWindowsUpdateAgent agent,
        BatchRun run,
        IDisposable heldLock,
        string id,
        WuInstallOptions options,
        ref PackageSnapshot? baseline)
    {
        IPackageBatchHost batch = host.Batch;
        WuUpdateHandle? handle = null;

        try
        {
            // `CancellationToken.None`: a stop request only takes effect between items.
            handle = Resolve(agent, id, CancellationToken.None, () => run.ReportStep(batch.Text("Step_Searching")));
            if (handle is null)
            {
                // Returning here, after a local check, or after a failed download leaves
                // `baseline` untouched, so the next id's "before" snapshot is still the one taken
                // after the last installation.
                return NotFound(batch, id);
            }

            run.ReportStep(batch.Text("Step_Installing", Display(handle.Data)));

            // With `downloadOnly` false, an already staged payload does not end the checks and the
            // update goes on to install.
            ItemCompletion? local = CheckBeforeTransfer(host, agent, id, ref handle, options, downloadOnly: false);
            if (local is not null)
            {
                return local;
            }

            // A missing payload is downloaded first, and the progress bar follows the share
            // the download takes.
            var downloadFraction = 0d;
            if (!handle.Data.IsDownloaded)
            {
                run.ReportStep(batch.Text("Step_Downloading", Display(handle.Data)));
                // The download phase covers 0 to 0.5 of this item's progress bar.
                run.Progress.BeginPhase(0, DownloadShareOfItem);

                WuUpdateHandle toDownload = handle;
                IReadOnlyList<WuItemResult> transfer = CallAgent(() => agent.Download(
                    [toDownload],
                    report => run.Progress.ReportPhase(ToFraction(report.PercentComplete)),
                    CancellationToken.None));
                // No agent result counts as a failed download and maps to `Wu_NotDownloaded`.
                WuItemResult? downloaded = transfer.Count > 0 ? transfer[0] : null;

                // Anything but a successful download ends the item with the mapped download result.
                if (downloaded is not { ResultCode: WuResultCode.Succeeded or WuResultCode.SucceededWithErrors })
                {
                    OperationItemResult failure = MapDownloadResult(batch, id, handle.Data, downloaded);
                    return new ItemCompletion(failure)
                    {
                        MessageArgs = TextArguments(failure.MessageKey, downloaded?.HResult, id),
                        Detail = WuHistoryDetail.Format(handle.Data, downloaded),
                    };
                }

                // The caller's handle is replaced, so the step text and the install below see the
                // downloaded flag.
                handle = UpdateCached(handle, data => data with { IsDownloaded = true });
                run.ReportStep(batch.Text("Step_Installing", Display(handle.Data)));
                downloadFraction = DownloadShareOfItem;
            }

            // For example, a payload that was already staged gives the phase (0, 1), and one
            // downloaded just now gives (0.5, 0.5).
            run.Progress.BeginPhase(downloadFraction, 1 - downloadFraction);

            // The snapshot pairs bound the set of packages the installation added. When either
            // capture fails the item still installs, it just has no added-package record.
            PackageSnapshot? before = baseline ?? host.TryTakeLiveSnapshot(heldLock);
            // The baseline is consumed before the install, so a throwing install cannot leave it
            // behind; the catch clears it as well.
            baseline = null;

            WuUpdateHandle toInstall = handle;
            (WuItemResult item, var jobRebootRequired) = CallAgent(() => agent.InstallOne(
                toInstall,
                forceQuiet: options.SkipInteractiveUpdates,
                report => run.Progress.ReportPhase(ToFraction(report.PercentComplete))));

            // The "after" snapshot doubles as the next item's baseline, which saves one capture
            // per item.
            PackageSnapshot? after = host.TryTakeLiveSnapshot(heldLock);
            baseline = after;
            // Added packages are computed only when both snapshots exist; otherwise the list is
            // empty.
            IReadOnlyList<string> added = before is not null && after is not null
                ? after.GetAddedSince(before)
                : [];
            if (before is null || after is null)
            {
                Logging.Internals.Log?.Warning("Windows Update installation of {0}: no DISM package snapshot, the added packages are not recorded.", id);
            }

            var completion = MapInstallResult(batch, id, handle.Data, item, jobRebootRequired, added);
            if (completion.Result.IsSuccess)
            {
                // A successful install marks the cached update as installed and downloaded, so a
                // later run reports it as `AlreadyInstalled`.
                UpdateCached(handle, data => data with { IsInstalled = true, IsDownloaded = true });
            }

            return completion;
        }
        catch (Exception exception)
        {
            // A pair of snapshots spanning updates that never installed describes nothing.
            baseline = null;
            // Every exception, cancellation included, becomes a failed completion whose fatal flag
            // comes from its error code.
            return Failure(batch, id, handle?.Data, exception);
        }
    }

    /// <summary>
    /// Resolves one update, refuses to hide a mandatory one, and otherwise sets its hidden flag
    /// through the agent and mirrors that flag in the caches. Failures, including a missing update,
    /// become failed completions.
    /// </summary>
    private ItemCompletion HideItem(IWindowsUpdateHost host, IWindowsUpdateAgent agent, BatchRun run, WuHideItem item)
    {
        IPackageBatchHost batch = host.Batch;
        var id = item.UpdateId;
        WuUpdateHandle? handle = null;

        try
        {
            handle = Resolve(agent, id, CancellationToken.None, () => run.ReportStep(batch.Text("Step_Searching")));
            if (handle is null)
            {
                // The title and KB of the requested item fill in for the update that could not be
                // found.
                return NotFound(batch, id, item.Title, item.KbArticleId);
            }

            WuUpdate data = handle.Data;
            run.ReportStep(batch.Text(item.Hidden ? "Step_Hiding" : "Step_Unhiding", Display(data)));

            // Only hiding is refused for mandatory updates; unhiding one goes ahead.
            if (item.Hidden && data.IsMandatory)
            {
                return new ItemCompletion(Result(batch, id, data, ItemOutcome.Failed, "Wu_CannotHideMandatory"))
                {
                    Detail = WuHistoryDetail.Format(data),
                };
            }

            WuUpdateHandle target = handle;
            // Wrapped to return a value, because `CallAgent` takes a function with a result.
            CallAgent(() =>
            {
                agent.SetHidden(target, item.Hidden);
                return true;
            });

            // The cache changes only after the agent call returned, so a failed call leaves the
            // cached hidden flag as it was.
            UpdateCached(handle, data => data with { IsHidden = item.Hidden });
            return new ItemCompletion(Result(batch, id, data, ItemOutcome.Succeeded))
            {
                Detail = WuHistoryDetail.Format(data),
            };
        }
        catch (Exception exception)
        {
            // Without a resolved handle the row falls back to the placeholder built from the item,
            // or to no update data when the item has neither title nor KB.
            return Failure(batch, id, handle?.Data ?? Placeholder(item), exception);
        }
    }

    /// <summary>
    /// The per-item checks both transferring operations share: an update already installed, an update
    /// that asks an interactive question, and the license confirmation. <c>null</c> when the item
    /// may proceed; otherwise the neutral or failed outcome. An accepted licence replaces
    /// <paramref name="handle"/> with the cached handle carrying the flag.
    /// </summary>
    private ItemCompletion? CheckBeforeTransfer(IWindowsUpdateHost host, IWindowsUpdateAgent agent, string id, ref WuUpdateHandle handle, WuInstallOptions options, bool downloadOnly)
    {
        IPackageBatchHost batch = host.Batch;
        WuUpdate data = handle.Data;

        // Being already installed wins over asking an interactive question: the
        // update needs no further action in either case.
        if (data.IsInstalled)
        {
            return new ItemCompletion(Result(batch, id, data, ItemOutcome.AlreadyInstalled, "Install_AlreadyInstalled"));
        }

        // Updates which would ask for user input are reported instead of hanging the operation.
        if (data.CanRequestUserInput && options.SkipInteractiveUpdates)
        {
            return new ItemCompletion(Result(batch, id, data, ItemOutcome.Skipped, "Wu_InteractiveSkipped"));
        }

        if (!data.LicenseAccepted)
        {
            // With `AcceptLicenses` set, the host is never asked; otherwise the host decides, and
            // a missing licence text is shown to it as empty.
            if (!options.AcceptLicenses && !host.AcceptLicense(data.Title, data.LicenseText ?? string.Empty))
            {
                Logging.Internals.Log?.Info("Windows Update {0}: licence terms declined.", id);
                return new ItemCompletion(Result(batch, id, data, ItemOutcome.Declined, "Wu_LicenseDeclined"));
            }

            WuUpdateHandle toAccept = handle;
            CallAgent(() =>
            {
                agent.AcceptLicense(toAccept);
                return true;
            });
            // The licence text is cleared together with the flag, matching the rule in `Normalize`
            // that an accepted licence carries no text.
            handle = UpdateCached(handle, data => data with { LicenseAccepted = true, LicenseText = null });
            Logging.Internals.Log?.Info("Windows Update {0}: licence terms accepted.", id);
        }

        // A staged payload needs no second transfer.
        if (downloadOnly && handle.Data.IsDownloaded)
        {
            // For example, a staged payload with an unaccepted licence and `AcceptLicenses` set
            // first has its licence accepted and then succeeds here without a transfer.
            return new ItemCompletion(Result(batch, id, handle.Data, ItemOutcome.Succeeded));
        }

        return null;
    }

    /// <summary>
    /// Maps one download result to a row. A missing result is `Wu_NotDownloaded`; `Succeeded`
    /// succeeds, and so does `SucceededWithErrors`, which carries the code's text when the code is
    /// negative. `Aborted` is `Cancelled`. Any other code fails with its text when negative, or
    /// with `Wu_NotDownloaded` otherwise.
    /// </summary>
    private static OperationItemResult MapDownloadResult(IPackageBatchHost batch, string id, WuUpdate update, WuItemResult? transfer)
    {
        if (transfer is not { } item)
        {
            return Result(batch, id, update, ItemOutcome.Failed, "Wu_NotDownloaded");
        }

        switch (item.ResultCode)
        {
            case WuResultCode.Succeeded:
                return Result(batch, id, update, ItemOutcome.Succeeded);

            case WuResultCode.SucceededWithErrors:
                // A non-fatal warning on an already complete payload.
                return item.HResult < 0
                    ? TextResult(batch, id, update, ItemOutcome.Succeeded, DescribeCode(item.HResult), item.HResult)
                    : Result(batch, id, update, ItemOutcome.Succeeded);

            case WuResultCode.Aborted:
                return Result(batch, id, update, ItemOutcome.Cancelled, "Operation_Cancelled", item.HResult < 0 ? item.HResult : null);

            default:
                // For example, a `Failed` result with an `HResult` of 0 yields `Wu_NotDownloaded`
                // and no error code.
                return item.HResult < 0
                    ? TextResult(batch, id, update, ItemOutcome.Failed, DescribeCode(item.HResult), item.HResult)
                    : Result(batch, id, update, ItemOutcome.Failed, "Wu_NotDownloaded");
        }
    }

    /// <summary>
    /// Maps one installation result to a completion carrying the added packages, the restart flag
    /// and whether the failure stops the batch.
    /// </summary>
    private static ItemCompletion MapInstallResult(
        IPackageBatchHost batch,
        string id,
        WuUpdate update,
        WuItemResult item,
        bool jobRebootRequired,
        IReadOnlyList<string> added)
    {
        // A restart is required when the update, the job or the result code says so.
        var rebootRequired = item.RebootRequired
            || jobRebootRequired
            || item.HResult == 0x00240005;

        var detail = WuHistoryDetail.Format(update, item);
        int? negativeCode = item.HResult < 0 ? item.HResult : null;

        // The first arm matches only `SucceededWithErrors` with a negative code and attaches that
        // code's text; the second covers every other success, and both turn success into
        // `RebootRequired` when a restart is needed.
        OperationItemResult result = item.ResultCode switch
        {
            WuResultCode.Succeeded or WuResultCode.SucceededWithErrors
                when item.ResultCode == WuResultCode.SucceededWithErrors && negativeCode is { } warningCode
                => TextResult(batch, id, update, rebootRequired ? ItemOutcome.RebootRequired : ItemOutcome.Succeeded, DescribeCode(warningCode), warningCode),
            WuResultCode.Succeeded or WuResultCode.SucceededWithErrors
                => Result(batch, id, update, rebootRequired ? ItemOutcome.RebootRequired : ItemOutcome.Succeeded),

            WuResultCode.Aborted => Result(batch, id, update, ItemOutcome.Cancelled, "Operation_Cancelled", negativeCode),

            _ => negativeCode is { } errorCode
                ? TextResult(batch, id, update, ItemOutcome.Failed, DescribeCode(errorCode), errorCode)
                : Result(batch, id, update, ItemOutcome.Failed, "OperationFailed"),
        };

        // A cancelled item never reports a restart, even when the job flagged one.
        result = result with { AddedPackages = added, RebootRequired = rebootRequired && result.Outcome != ItemOutcome.Cancelled };

        // Only a failed installation can stop the batch.
        var fatal = item.ResultCode is not (WuResultCode.Succeeded or WuResultCode.SucceededWithErrors or WuResultCode.Aborted)
            && negativeCode is { } fatalCode && WuaErrors.IsFatalForBatch(fatalCode);
        // The stop fields are filled only for a fatal completion, so `Install` falls back to them
        // before the result's own message.
        return new ItemCompletion(result)
        {
            MessageArgs = TextArguments(result.MessageKey, negativeCode, id),
            Detail = detail,
            IsFatal = fatal,
            StopMessage = fatal ? result.Message : null,
            StopErrorCode = fatal ? negativeCode : null,
        };
    }

    /// <summary>
    /// Turns an exception into a failed completion. The error code is null when the exception
    /// carries none, and only a code that `WuaErrors` classifies as fatal stops the batch.
    /// </summary>
    private static ItemCompletion Failure(IPackageBatchHost batch, string id, WuUpdate? update, Exception exception)
    {
        var errorCode = WuaErrors.TryGetErrorCode(exception);
        (var messageKey, string[] arguments) = DescribeException(exception);
        var fatal = errorCode is { } code && WuaErrors.IsFatalForBatch(code);

        // Logs the formatted error code when there is one, and otherwise the exception's type
        // name.
        Logging.Internals.Log?.Warning(exception, "Windows Update {0} failed ({1})", id, errorCode is { } c ? EngineTextCatalog.FormatErrorCode(c) : exception.GetType().Name);

        OperationItemResult result = new()
        {
            Item = id,
            Title = update?.Title,
            KbArticleId = update?.KbArticleIds.FirstOrDefault(),
            Outcome = ItemOutcome.Failed,
            Message = batch.Text(messageKey, arguments),
            MessageKey = messageKey,
            ErrorCode = errorCode,
        };

        // The detail names the exception type and message, prefixed with the update's history
        // detail when the update is known.
        var detail = exception.GetType().Name + ": " + exception.Message;
        return new ItemCompletion(result)
        {
            MessageArgs = arguments,
            Detail = update is not null ? WuHistoryDetail.Format(update) + "; " + detail : detail,
            IsFatal = fatal,
            StopMessage = fatal ? result.Message : null,
            StopErrorCode = fatal ? errorCode : null,
        };
    }

    /// <summary>
    /// Always a failure without an error code, so a missing update never stops a batch.
    /// </summary>
    private static ItemCompletion NotFound(IPackageBatchHost batch, string id, string? title = null, string? kbArticleId = null)
    {
        Logging.Internals.Log?.Info("Windows Update {0}: not found.", id);
        return new ItemCompletion(new OperationItemResult
        {
            Item = id,
            Title = title,
            KbArticleId = kbArticleId,
            Outcome = ItemOutcome.Failed,
            Message = batch.Text("Wu_UpdateNotFound", id),
            MessageKey = "Wu_UpdateNotFound",
        })
        {
            MessageArgs = new[] { id },
        };
    }

    /// <summary>
    /// A message key with no arguments; a null key gives a row with no message.
    /// </summary>
    private static OperationItemResult Result(IPackageBatchHost batch, string id, WuUpdate update, ItemOutcome outcome, string? key = null, int? errorCode = null) =>
        TextResult(batch, id, update, outcome, key is null ? null : (key, []), errorCode);

    /// <summary>
    /// An empty title becomes null, and only the first KB article id is reported.
    /// </summary>
    private static OperationItemResult TextResult(IPackageBatchHost batch, string id, WuUpdate update, ItemOutcome outcome, (string Key, string[] Arguments)? text, int? errorCode = null) => new()
    {
        Item = id,
        Title = string.IsNullOrEmpty(update.Title) ? null : update.Title,
        KbArticleId = update.KbArticleIds.FirstOrDefault(),
        Outcome = outcome,
        Message = text is { } t ? batch.Text(t.Key, t.Arguments) : null,
        MessageKey = text?.Key,
        ErrorCode = errorCode,
    };

    /// <summary>Message text for one negative result code; <c>OperationFailed</c> when unmapped.</summary>
    private static (string Key, string[] Arguments) DescribeCode(int errorCode) =>
        WuaErrors.Describe(errorCode) is { } text
            ? (text.TextKey, [.. text.Arguments])
            : ("OperationFailed", []);

    /// <summary>Message text for a managed exception: access is said plainly, a code through the catalog.</summary>
    private static (string Key, string[] Arguments) DescribeException(Exception exception)
    {
        if (exception is UnauthorizedAccessException)
        {
            return ("Servicing_AccessDenied", []);
        }

        // Only negative codes go through the catalog, e.g. a positive or missing code yields
        // `OperationFailed`.
        return WuaErrors.TryGetErrorCode(exception) is < 0 and var code
            ? DescribeCode(code)
            : ("OperationFailed", []);
    }

    /// <summary>The text arguments recorded with a message key: the formatted code or the update id.</summary>
    private static IReadOnlyList<string> TextArguments(string? key, int? errorCode, string id) => key switch
    {
        "Wu_Failed" when errorCode is { } code => [EngineTextCatalog.FormatErrorCode(code)],
        "Wu_UpdateNotFound" => [id],
        _ => [],
    };

    private static WuHistoryEntry CompleteHistoryEntry(IPackageBatchHost batch, WuHistoryEntry entry)
    {
        // The KB reference the history reports with it, falling back to one named in the title.
        var kbArticleId = KbArticle.TryNormalize(entry.KbArticleId, out var normalized)
            ? normalized
            : KbArticle.FindAll(entry.Title).FirstOrDefault();

        // An entry without its own error text gets the text of its negative result code, and a
        // failure without such a code the generic failure text.
        var errorText = entry.ErrorText;
        if (errorText is null
            && (entry.Result is WuResultCode.SucceededWithErrors or WuResultCode.Failed or WuResultCode.Aborted))
        {
            // A negative `HResult` is preferred; otherwise `UnmappedResultCode` is tried, e.g.
            // `HResult` 0 with an unmapped code of -5 uses -5.
            var code = entry.HResult < 0 ? entry.HResult : entry.UnmappedResultCode;
            if (code < 0)
            {
                (string id, string[] messageArgs) = DescribeCode(code);
                errorText = batch.Text(id, messageArgs);
            }
            else if (entry.Result == WuResultCode.Failed)
            {
                errorText = batch.Text("OperationFailed");
            }
        }

        // A blank update id becomes null; any other id is normalized the same way as search
        // results.
        return entry with
        {
            KbArticleId = kbArticleId,
            UpdateId = string.IsNullOrWhiteSpace(entry.UpdateId) ? null : WuCriteria.NormalizeUpdateId(entry.UpdateId),
            ErrorText = errorText,
        };
    }

    /// <summary>
    /// Resolves the agent value for an identity. The caches are tried first; if the update is
    /// missing, a targeted search by its update id finds it.
    /// </summary>
    private WuUpdateHandle? Resolve(IWindowsUpdateAgent agent, string updateId, CancellationToken cancellationToken, Action beforeSearch)
    {
        if (TryGetCached(updateId, out WuUpdateHandle? cached))
        {
            return cached;
        }

        // An id that is not a GUID is reported as not found without a search, and without calling
        // `beforeSearch`.
        if (!Guid.TryParse(updateId, out _))
        {
            return null;
        }

        beforeSearch();
        var criteria = WuCriteria.ForUpdateId(updateId);

        // The offline search is tried first, then the online one.
        foreach (var online in new[] { false, true })
        {
            // Both passes use `WuServer.Default` and the token passed in; the online pass runs
            // only when the offline one kept no handle.
            IReadOnlyList<WuUpdateHandle> found = CallAgent(() => agent.Search(criteria, WuServer.Default, online, cancellationToken));

            WuUpdateHandle? resolved = null;
            foreach (WuUpdateHandle handle in found)
            {
                WuUpdateHandle normalized = Normalize(handle);
                // Only the first handle whose normalized id matches the requested id, ignoring
                // case, is kept.
                if (resolved is null && string.Equals(normalized.Data.UpdateId, updateId, StringComparison.OrdinalIgnoreCase))
                {
                    resolved = normalized;
                }
                else
                {
                    // Every handle that is not kept releases its COM reference.
                    WuaComObjects.Release(handle.ComObject);
                }
            }

            if (resolved is not null)
            {
                lock (_sync)
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    // Stored under the requested id, so the next lookup for the same id hits the
                    // cache.
                    _resolved[updateId] = resolved;
                }

                Logging.Internals.Log?.Info("Windows Update {0} was not in the search cache; found by a targeted {1} search.", updateId, online ? "online" : "offline");
                return resolved;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks the scope caches in `CacheLookupOrder` and then `_resolved`, all under the lock, and
    /// returns the first handle found.
    /// </summary>
    private bool TryGetCached(string updateId, [NotNullWhen(true)] out WuUpdateHandle? handle)
    {
        lock (_sync)
        {
            foreach (WuSearchScope scope in CacheLookupOrder)
            {
                if (_searchCaches.TryGetValue(scope, out Dictionary<string, WuUpdateHandle>? cache) && cache.TryGetValue(updateId, out handle))
                {
                    return true;
                }
            }

            return _resolved.TryGetValue(updateId, out handle);
        }
    }

    private void ReplaceCache(WuSearchScope scope, IReadOnlyList<WuUpdateHandle> handles)
    {
        Dictionary<string, WuUpdateHandle> cache = new(StringComparer.OrdinalIgnoreCase);
        foreach (WuUpdateHandle handle in handles)
        {
            // `Search` has already removed duplicate ids, so each key is written once.
            cache[handle.Data.UpdateId] = handle;
        }

        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _searchCaches[scope] = cache;
            // The resolved lookups are not cleared.
        }
    }

    /// <summary>
    /// Rebuilds the cached instance of <paramref name="handle"/> in every cache that currently
    /// holds it, so data gained from a job — a downloaded payload, an installed update — is
    /// known to the next operation.
    /// </summary>
    private WuUpdateHandle UpdateCached(WuUpdateHandle handle, Func<WuUpdate, WuUpdate> change)
    {
        // The new handle shares the same COM object, so nothing needs to be released.
        WuUpdateHandle replacement = new(change(handle.Data), handle.ComObject);
        var id = replacement.Data.UpdateId;

        lock (_sync)
        {
            foreach (Dictionary<string, WuUpdateHandle> cache in _searchCaches.Values.Append(_resolved))
            {
                // Only entries holding the same COM object are replaced, so a handle from a newer
                // search for the same id is left as it is; the replacement is returned even when
                // no cache held the handle.
                if (cache.TryGetValue(id, out WuUpdateHandle? cached) && cached.ComObject == handle.ComObject)
                {
                    cache[id] = replacement;
                }
            }
        }

        return replacement;
    }

    /// <summary>The cached COM objects across every cache, deduplicated by reference identity.</summary>
    private List<object> CollectCachedComObjects()
    {
        // Reference identity means an object held by several caches is released only once.
        HashSet<object> objects = new(ReferenceEqualityComparer.Instance);
        foreach (Dictionary<string, WuUpdateHandle> cache in _searchCaches.Values.Append(_resolved))
        {
            foreach (WuUpdateHandle handle in cache.Values)
            {
                if (handle.ComObject is not null)
                {
                    objects.Add(handle.ComObject);
                }
            }
        }

        return objects.ToList();
    }

    /// <summary>
    /// Keeps the first handle for each normalized id, ignoring case, and preserves the input order.
    /// </summary>
    private static List<WuUpdateHandle> Distinct(IReadOnlyList<WuUpdateHandle> found)
    {
        List<WuUpdateHandle> distinct = new(found.Count);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (WuUpdateHandle handle in found)
        {
            WuUpdateHandle normalized = Normalize(handle);
            if (seen.Add(normalized.Data.UpdateId))
            {
                distinct.Add(normalized);
            }
            else
            {
                // The first occurrence wins and every duplicate handle releases its COM reference
                // instead of leaking it.
                WuaComObjects.Release(handle.ComObject);
            }
        }

        return distinct;
    }

    private static WuUpdateHandle Normalize(WuUpdateHandle handle)
    {
        WuUpdate data = handle.Data;
        WuUpdate normalized = data with
        {
            UpdateId = WuCriteria.NormalizeUpdateId(data.UpdateId),
            KbArticleIds = WuaMapper.NormalizeKbArticleIds(data.KbArticleIds),

            // An accepted or blank license carries no text.
            LicenseText = data.LicenseAccepted || string.IsNullOrWhiteSpace(data.LicenseText) ? null : data.LicenseText,
        };

        // Record equality returns the original handle when normalization changed nothing, so no
        // new wrapper is created.
        return normalized == data ? handle : new WuUpdateHandle(normalized, handle.ComObject);
    }

    /// <summary>
    /// Item, title and KB article of the updates that remain in a batch.
    /// </summary>
    private IReadOnlyList<(string Item, string Title, string KbArticleId)> DescribeRemaining(IReadOnlyList<string> updateIds, int from) =>
        DescribeRemaining(updateIds.Skip(from).Select(id => new WuHideItem(id, false)));

    /// <summary>
    /// A cached update supplies the title unless its title is empty, and supplies the KB unless it
    /// has none; otherwise the item's own values are used, which are null for ids passed in as a
    /// plain list.
    /// </summary>
    private IReadOnlyList<(string Item, string Title, string KbArticleId)> DescribeRemaining(IEnumerable<WuHideItem> items) =>
        items.Select(item => TryGetCached(item.UpdateId, out WuUpdateHandle? handle)
            ? (item.UpdateId, Title: string.IsNullOrEmpty(handle.Data.Title) ? item.Title : handle.Data.Title, KbArticleId: handle.Data.KbArticleIds.FirstOrDefault() ?? item.KbArticleId)
            : (item.UpdateId, item.Title, item.KbArticleId))
            .ToArray();

    /// <summary>
    /// Null when neither a title nor a KB is known, so the failure row then carries no update
    /// detail.
    /// </summary>
    private static WuUpdate? Placeholder(WuHideItem item) =>
        item.Title is not null || item.KbArticleId is not null
            ? new WuUpdate { UpdateId = item.UpdateId, Title = item.Title ?? string.Empty, KbArticleIds = item.KbArticleId is not null ? new[] { item.KbArticleId } : Array.Empty<string>() }
            : null;

    /// <summary>
    /// Falls back from the title to the first KB article id, and then to the update id.
    /// </summary>
    private static string Display(WuUpdate update) =>
        string.IsNullOrWhiteSpace(update.Title)
            ? update.KbArticleIds.FirstOrDefault() ?? update.UpdateId
            : update.Title;

    /// <summary>
    /// Clamps out-of-range percentages, e.g. 150 gives 1.0, -5 gives 0 and 37 gives 0.37.
    /// </summary>
    private static double ToFraction(int percent) => Math.Clamp(percent, 0, 100) / 100d;

    private bool ReadSystemRebootRequired()
    {
        try
        {
            IWindowsUpdateAgent agent = GetAgent();
            return CallAgent(() => agent.SystemRebootRequired);
        }
        catch (Exception exception) when (exception is not ObjectDisposedException || !IsDisposed())
        {
            Logging.Internals.Log?.Warning(exception, "Windows Update: the pending restart could not be read");
            return false;
        }
    }

    /// <summary>
    /// Reads the flag under the lock for the exception filter above.
    /// </summary>
    private bool IsDisposed()
    {
        lock (_sync)
        {
            return _disposed;
        }
    }

    /// <summary>Returns the session, creating it on the first call.</summary>
    private IWindowsUpdateAgent GetAgent()
    {
        // The factory runs inside the lock, so concurrent first callers share one session, and a
        // disposed object throws before any session is created.
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _agent ??= _factory.Create(_clientApplicationId);
        }
    }

    /// <summary>
    /// Drops the session and every cache without marking the object disposed, so the next
    /// `GetAgent` builds a new session. The old session is disposed outside the lock.
    /// </summary>
    private void ForgetAgent(int errorCode)
    {
        IWindowsUpdateAgent? stale;
        lock (_sync)
        {
            stale = _agent;
            _agent = null;

            // Caches and lookups of a dead session refer to objects gone with it.
            _searchCaches.Clear();
            _resolved.Clear();
        }

        Logging.Internals.Log?.Warning("The Windows Update Agent session was disconnected ({0}); a new session is created on the next call.", EngineTextCatalog.FormatErrorCode(errorCode));
        DisposeQuietly(stale);
    }

    /// <summary>
    /// Completes the run and logs its totals, including the counts of succeeded, failed and neutral
    /// items.
    /// </summary>
    private static BatchResult Complete(BatchRun run, Stopwatch stopwatch, bool rebootRequired)
    {
        var result = run.Complete(stopwatch, rebootRequired: rebootRequired);
        Logging.Internals.Log?.Info($"{run.Operation} batch {run.BatchId}: {result.Outcome}, {result.SucceededCount} succeeded, {result.FailedCount} failed, {result.SkippedCount} neutral, reboot {result.RebootRequired}, history {result.HistoryRecorded}, in {result.Duration}.");
        return result;
    }

    /// <summary>
    /// Logs one line per item, e.g. the id, its outcome, the formatted error code in brackets when
    /// present, and the message key.
    /// </summary>
    private static void LogItem(BatchRun run, OperationItemResult result)
    {
        var code = result.ErrorCode is { } value ? " (" + EngineTextCatalog.FormatErrorCode(value) + ")" : string.Empty;
        Logging.Internals.Log?.Info($"{run.Operation} batch {run.BatchId}: {result.Item} {result.Outcome}{code}{(result.MessageKey is not null ? " " + result.MessageKey : string.Empty)}.");
    }

    private static void LogDownloadItem(OperationItemResult result)
    {
        var code = result.ErrorCode is { } value ? " (" + EngineTextCatalog.FormatErrorCode(value) + ")" : string.Empty;
        Logging.Internals.Log?.Info($"Windows Update download: {result.Item} {result.Outcome}{code}{(result.MessageKey is not null ? " " + result.MessageKey : string.Empty)}.");
    }

    /// <summary>
    /// A null agent does nothing; a failed release is logged rather than thrown, so `Dispose` and
    /// `ForgetAgent` always finish.
    /// </summary>
    private static void DisposeQuietly(IWindowsUpdateAgent? agent)
    {
        try
        {
            agent?.Dispose();
        }
        catch (Exception exception)
        {
            Logging.Internals.Log?.Warning(exception, "Releasing the Windows Update Agent failed");
        }
    }
}
