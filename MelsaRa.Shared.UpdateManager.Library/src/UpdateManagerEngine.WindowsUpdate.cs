using System.Diagnostics;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.Shared.WinRE.Dism;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.Shared.UpdateManager.Library;

public sealed partial class UpdateManagerEngine : IDisposable
{
    private static readonly TimeSpan MountOwnerStartTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Installs the Windows Updates with the given ids on the live system and waits for the Windows
    /// Update Agent's result. A caller-supplied <paramref name="options"/> governs the install; otherwise
    /// the default install options apply.
    /// </summary>
    public BatchResult InstallWindowsUpdates(IReadOnlyList<string> updateIds,
        WuInstallOptions? options = null, CancellationToken stopToken = default)
    {
        ArgumentNullException.ThrowIfNull(updateIds);
        // Ids are normalized before the disposal check, so a bad argument throws ArgumentException
        // even on a disposed engine. The normalized list is a private copy that the batch closure
        // captures.
        var ids = NormalizeUpdateIds(updateIds, nameof(updateIds));
        ThrowIfDisposed();
        var settings = options ?? new WuInstallOptions();

        var batch = RunBatch("InstallWindowsUpdates", OperationType.WindowsUpdateInstall, UpdateTarget.Live,
            _ =>
            {
                // These checks run inside RunBatch so that their refusals are timed and recorded
                // in history like any other batch. They come before the servicing lock, so a
                // refused or empty batch never waits for the lock.
                var rejected = RejectWindowsUpdateBatch("InstallWindowsUpdates",
                    OperationType.WindowsUpdateInstall, ids.Count, _);
                if (rejected != null)
                {
                    return rejected;
                }

                Log?.Info($"InstallWindowsUpdates: {ids.Count} update(s), accept licences {settings.AcceptLicenses}, skip interactive {settings.SkipInteractiveUpdates}.");
                // The lock is held until the lambda returns, and it is passed to Install. The live
                // snapshot taken during the install reuses it rather than acquiring the lock a
                // second time.
                using var heldLock = _services.ServicingLock.TryAcquire(Options.ServicingLockTimeout, stopToken);
                if (heldLock == null)
                {
                    Log?.Info("InstallWindowsUpdates: Busy.");
                    return BatchResult.NotStarted(OperationType.WindowsUpdateInstall, UpdateTarget.Live,
                        OperationOutcome.Busy, Text("Servicing_Busy"), _.Elapsed);
                }

                // The installer state is read only after the servicing lock is held, so no other
                // servicing work from this engine can change it between the check and the install.
                var (ready, rebootPending) = WindowsUpdateWork.ReadInstallerState();
                if (ready)
                {
                    Log?.Info("InstallWindowsUpdates: the Windows Update installer is busy.");
                    return BatchResult.NotStarted(OperationType.WindowsUpdateInstall, UpdateTarget.Live,
                        OperationOutcome.Busy, Text("Wu_InstallerBusy"), _.Elapsed);
                }

                // A pending restart is reported as Failed through ReportFailure, while a busy
                // installer or lock is only logged and returned as Busy.
                if (rebootPending)
                {
                    var rebootMessage = Text("Wu_RebootRequiredBeforeInstall");
                    ReportFailure("InstallWindowsUpdates", rebootMessage,
                        ServicingScope.EnglishText("Wu_RebootRequiredBeforeInstall"));
                    return BatchResult.NotStarted(OperationType.WindowsUpdateInstall, UpdateTarget.Live,
                        OperationOutcome.Failed, rebootMessage, _.Elapsed);
                }

                // Ownership of heldLock stays with this lambda; Install only borrows it.
                return WindowsUpdateWork.Install(new WindowsUpdateHost(this), heldLock, ids, settings, stopToken, _);
            },
            windowsUpdate: true);

        return batch;
    }

    /// <summary>
    /// Runs <see cref="InstallWindowsUpdates"/> on a background worker, so the blocking calls stay off
    /// the caller's thread.
    /// </summary>
    public Task<BatchResult> InstallWindowsUpdatesAsync(IReadOnlyList<string> updateIds,
        WuInstallOptions? options = null, CancellationToken stopToken = default)
    {
        // The list is copied on the caller's thread before queuing, so changes the caller makes to
        // its list after this returns do not reach the background run. The synchronous overload
        // normalizes the copy again.
        var ids = CopyListArgument(updateIds, nameof(updateIds), EmptyUpdateIdMessage);
        return RunOnWorker(() => InstallWindowsUpdates(ids, options, stopToken));
    }

    /// <summary>Hides or unhides the Windows Updates with the given ids on the live system.</summary>
    public BatchResult SetWindowsUpdatesHidden(IReadOnlyList<string> updateIds, bool hidden,
        CancellationToken stopToken = default)
    {
        ArgumentNullException.ThrowIfNull(updateIds);
        var ids = NormalizeUpdateIds(updateIds, nameof(updateIds));
        ThrowIfDisposed();
        var operation = hidden ? OperationType.WindowsUpdateHide : OperationType.WindowsUpdateUnhide;

        var batch = RunBatch("SetWindowsUpdatesHidden", operation, UpdateTarget.Live,
            _ =>
            {
                var rejected = RejectWindowsUpdateBatch("SetWindowsUpdatesHidden", operation, ids.Count, _);
                if (rejected != null)
                {
                    return rejected;
                }

                Log?.Info($"SetWindowsUpdatesHidden: {ids.Count} update(s), hidden {hidden}.");
                using var heldLock = _services.ServicingLock.TryAcquire(Options.ServicingLockTimeout, stopToken);
                if (heldLock == null)
                {
                    Log?.Info("SetWindowsUpdatesHidden: Busy.");
                    return BatchResult.NotStarted(operation, UpdateTarget.Live, OperationOutcome.Busy,
                        Text("Servicing_Busy"), _.Elapsed);
                }

                return WindowsUpdateWork.SetHidden(new WindowsUpdateHost(this), ids, hidden, stopToken, _);
            },
            windowsUpdate: true);

        return batch;
    }

    /// <summary>
    /// Runs <see cref="SetWindowsUpdatesHidden"/> on a background worker, so the blocking calls stay off
    /// the caller's thread.
    /// </summary>
    public Task<BatchResult> SetWindowsUpdatesHiddenAsync(IReadOnlyList<string> updateIds, bool hidden,
        CancellationToken stopToken = default)
    {
        var ids = CopyListArgument(updateIds, nameof(updateIds), EmptyUpdateIdMessage);
        return RunOnWorker(() => SetWindowsUpdatesHidden(ids, hidden, stopToken));
    }

#if false // stays out of the build: UpdateManagerEngine_WindowsUpdate.cs holds the version built (it reads the history through GetHistory)
    /// <summary>
    /// Reads the Windows Update history of the running Windows, capped at <paramref name="maxEntries"/>.
    /// </summary>
    public EngineResult<IReadOnlyList<WuHistoryEntry>> GetWindowsUpdateHistory(int maxEntries = 1_000,
        CancellationToken cancellationToken = default)
    {
        // Out-of-range counts throw immediately. With a maxEntries of 0 or less, nothing is read.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxEntries, 1);
        ThrowIfDisposed();
        return Run("GetWindowsUpdateHistory", _ =>
        {
            using var heldLock = _services.ServicingLock.TryAcquire(Options.ServicingLockTimeout, cancellationToken);
            if (heldLock == null)
            {
                var busy = Text("Servicing_Busy");
                // Unlike the install and hide paths, a busy lock here is reported as a failure and
                // returns InProgress, not a batch outcome.
                ReportFailure("GetWindowsUpdateHistory", busy,
                    ServicingScope.EnglishText("Servicing_Busy"));
                return EngineResult<IReadOnlyList<WuHistoryEntry>>.InProgress(busy, _.Elapsed);
            }

            return WindowsUpdateWork.ReadHistory(maxEntries, _);
        }, true);
    }
#endif

    /// <summary>
    /// Runs <see cref="GetWindowsUpdateHistory"/> on a background worker, so the blocking calls stay off
    /// the caller's thread.
    /// </summary>
    public Task<EngineResult<IReadOnlyList<WuHistoryEntry>>> GetWindowsUpdateHistoryAsync(int maxEntries = 1_000,
        CancellationToken cancellationToken = default)
    {
        // This is validated before queuing, so a bad maxEntries throws to the caller synchronously
        // instead of faulting the returned task.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxEntries, 1);
        return RunOnWorker(() => GetWindowsUpdateHistory(maxEntries, cancellationToken));
    }

    internal bool RunWindowsUpdateHideItems(BatchRun run, IReadOnlyList<WuHideItem> items,
        CancellationToken stopToken)
        => WindowsUpdateWork.ExecuteHideItems(new WindowsUpdateHost(this), run, items, stopToken);

    /// <summary>
    /// The Windows Update workflow, built on first use and kept for later runs.
    /// </summary>
    private WindowsUpdateOperations WindowsUpdateWork
    {
        get
        {
            // Creation and the disposal check share the lock that DisposeWindowsUpdate takes. Two
            // threads therefore never build two workflows, and a workflow cleared by disposal is
            // not rebuilt through this getter once ThrowIfDisposed fails.
            lock (_windowsUpdateSync)
            {
                ThrowIfDisposed();
                return _windowsUpdate ??= new WindowsUpdateOperations(
                    _services.WindowsUpdate, Options.ProductName, _services.Time);
            }
        }
    }

    private void DisposeWindowsUpdate()
    {
        WindowsUpdateOperations? workflow;
        // The instance is detached under the lock but released outside it, so a slow release of
        // the Windows Update Agent does not block the getter.
        lock (_windowsUpdateSync)
        {
            workflow = _windowsUpdate;
            _windowsUpdate = null;
        }

        // A workflow that was never built, or was already released, needs no disposal, which makes
        // repeated calls harmless.
        if (workflow == null)
        {
            return;
        }

        try
        {
            workflow.Dispose();
        }
        catch (Exception ex)
        {
            // A release failure is logged, not rethrown, so disposal of the rest of the engine
            // continues.
            Log?.Warning(ex, "Releasing the Windows Update Agent failed");
        }
    }

    /// <summary>
    /// The Windows Update preconditions every batch needs: Windows PE gives a direct verdict, an empty
    /// batch a no-op, and a non-elevated caller a refusal. Returns the rejected result, or null when the
    /// batch may run.
    /// </summary>
    private BatchResult? RejectWindowsUpdateBatch(string operationName, OperationType operation,
        int itemCount, Stopwatch stopwatch)
    {
        // The order of checks matters. Under Windows PE every batch, even an empty one, reports
        // NotSupported. An empty batch completes as a no-op before elevation is checked, so a
        // non-elevated caller with no ids gets success, not NotElevated.
        if (_services.SystemEnvironment.IsWindowsPE)
        {
            Log?.Info($"{operationName}: NotSupported (Windows PE).");
            return BatchResult.NotStarted(operation, UpdateTarget.Live, OperationOutcome.NotSupported,
                Text("Wu_NotSupportedForTarget"), stopwatch.Elapsed);
        }

        if (itemCount == 0)
        {
            Log?.Info($"{operationName}: nothing to do.");
            // The empty batch id and item list mark a run that did nothing. All change, reboot and
            // backup flags are false.
            return BatchResult.Completed(string.Empty, operation, UpdateTarget.Live, [],
                false, false, false, false, false, stopwatch.Elapsed);
        }

        if (!_services.SystemEnvironment.IsElevated)
        {
            Log?.Info($"{operationName}: NotElevated.");
            return BatchResult.NotStarted(operation, UpdateTarget.Live, OperationOutcome.NotElevated,
                Text("Servicing_NotElevated"), stopwatch.Elapsed);
        }

        return null;
    }

    private sealed record ListedPackage(DismPackage Package, InstalledUpdate Update);

    private sealed class PackageBatchHost : IPackageBatchHost
    {
        private readonly UpdateManagerEngine _engine;

        public PackageBatchHost(UpdateManagerEngine engine)
        {
            _engine = engine;
        }

        public ISystemEnvironment SystemEnvironment => _engine._services.SystemEnvironment;

        public PackageDetailCache DetailCache => _engine.DetailCache;

        public string Text(string key, params object[] args) => _engine.Text(key, args);

        public void RaiseProgress(double fraction) => _engine.RaiseProgress(fraction);

        public void RaiseStepChanged(int currentStep, int totalSteps, string description) =>
            _engine.RaiseStepChanged(currentStep, totalSteps, description);

        public void RaiseItemStarted(string item) => _engine.RaiseItemStarted(item);

        public void RaiseItemCompleted(OperationItemResult result) => _engine.RaiseItemCompleted(result);

        public bool Confirm(string message, string title) => _engine.Confirm(message, title);

        public OperationHistoryEntry NewHistoryEntry(UpdateTarget target, string batchId, OperationType operation,
            ItemOutcome outcome, string item) =>
            _engine.NewHistoryEntry(target, batchId, operation, outcome, item);

        public bool RecordHistory(UpdateTarget target, OperationHistoryEntry[] entries) =>
            _engine.RecordHistory(target, entries);

        public IReadOnlyList<OperationHistoryEntry> ReadHistory(UpdateTarget target) =>
            _engine.ReadTargetHistory(target);

        public void MarkMountModified(UpdateTarget target) => _engine.MarkMountModified(target);

        public PackageFileInspector CreateInspector() => _engine.CreatePackageFileInspector();

        public string? TryCreateScratchDirectory() =>
            DataDirectories.TryCreateScratchDirectory(_engine._dataRoot, _engine._services.TrustedBaseForTests,
                DataDirectories.RequiresProtection(_engine._services.ProtectDataDirectoriesForTests));
    }

    private sealed class WindowsUpdateHost : IWindowsUpdateHost
    {
        private readonly UpdateManagerEngine _engine;

        internal WindowsUpdateHost(UpdateManagerEngine engine)
        {
            _engine = engine;
            // One package batch host is built per Windows Update host and exposed unchanged
            // through Batch.
            Batch = new PackageBatchHost(engine);
        }

        public IPackageBatchHost Batch { get; }

        public bool AcceptLicense(string updateTitle, string licenseText) =>
            _engine.AcceptLicense(updateTitle, licenseText);

        public PackageSnapshot? TryTakeLiveSnapshot(IDisposable heldLock) =>
            _engine.TryTakeLiveSnapshot(heldLock);
    }

    /// <summary>
    /// Asks the host to accept or decline a Windows Update licence. A throwing callback counts as
    /// declined: no notice is accepted without the host.
    /// </summary>
    private bool AcceptLicense(string updateTitle, string licenseText)
    {
        try
        {
            // Returning false declines the licence; only a true from the host accepts it.
            return _callbacks.OnAcceptLicense(updateTitle, licenseText);
        }
        catch (Exception ex)
        {
            Log?.Warning(ex, "The host callback {0} failed; the licence counts as declined",
                nameof(IUpdateManagerCallbacks.OnAcceptLicense));
            return false;
        }
    }

    /// <summary>
    /// Snapshots the running Windows's package state over the held servicing lock. Best effort: a failure
    /// degrades the property to unknown rather than failing the install.
    /// </summary>
    private PackageSnapshot? TryTakeLiveSnapshot(IDisposable heldLock)
    {
        EngineResult<ServicingScope> acquired;
        ServicingScope? scope;
        try
        {
            // CancellationToken.None is passed because the snapshot is short and best effort;
            // cancelling the install does not abandon it halfway. The held lock is passed so the
            // scope opens without contending for the lock the install already holds.
            acquired = OpenServicingScope(UpdateTarget.Live, ServicingAccess.Read, CancellationToken.None,
                heldLock);
        }
        catch (Exception ex)
        {
            Log?.Warning(ex, "DISM package snapshot of the running Windows not available");
            return null;
        }

        // An unsuccessful result and a successful result with no scope are treated alike, as an
        // unavailable snapshot.
        if (!acquired.Success || (scope = acquired.Value) == null)
        {
            Log?.Warning("DISM package snapshot of the running Windows not available ({0}): {1}",
                acquired.Outcome, acquired.ErrorMessage);
            return null;
        }

        // The scope is disposed whether Take succeeds or throws, so the DISM session is never left
        // open on the error path.
        using (scope)
        {
            try
            {
                return PackageSnapshot.Take(scope.Session);
            }
            catch (Exception ex)
            {
                // SafeLastError is used so that reading the DISM error text cannot itself throw
                // out of this handler.
                Log?.Warning(ex, "DISM package snapshot of the running Windows failed: {0}",
                    DismHostScope.SafeLastError(scope.Host));
                return null;
            }
        }
    }

    /// <summary>
    /// Trims, de-duplicates (case-insensitively) and validates a list of Windows Update ids. The
    /// result is independent of the caller's list, so background work never reads caller-owned mutable
    /// memory.
    /// </summary>
    private static IReadOnlyList<string> NormalizeUpdateIds(IReadOnlyList<string> updateIds,
        string parameterName)
    {
        // Order is preserved and the first occurrence wins. For example, ["KB1", "kb1", "KB2"]
        // yields two ids, with the first spelling kept, assuming normalization does not merge them
        // in some other way.
        var result = new List<string>(updateIds.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var updateId in updateIds)
        {
            // One null or blank entry rejects the whole list rather than being skipped, so the
            // caller learns of it.
            if (string.IsNullOrWhiteSpace(updateId))
            {
                throw new ArgumentException(EmptyUpdateIdMessage, parameterName);
            }

            var normalized = WuCriteria.NormalizeUpdateId(updateId);
            // Duplicates are compared after normalization, so ids that differ only in case or in
            // what NormalizeUpdateId strips count as one.
            if (seen.Add(normalized))
            {
                result.Add(normalized);
            }
        }

        return result;
    }
}
