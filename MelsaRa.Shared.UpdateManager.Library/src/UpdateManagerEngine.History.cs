using System.Diagnostics;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

namespace MelsaRa.Shared.UpdateManager.Library;

public sealed partial class UpdateManagerEngine
{
    // History and the undo

    /// <summary>Reads the operation history of one target (<see cref="TargetKeys"/>). A newer schema, a
    /// corrupt file and an unreadable store never throw: the result is a <see cref="HistoryView"/> with
    /// <see cref="HistoryView.Status"/>.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="targetKey"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="query"/> has a zero or negative
    /// <see cref="HistoryQuery.MaxEntries"/>.</exception>
    public EngineResult<HistoryView> GetHistory(string targetKey, HistoryQuery? query = null)
    {
        ArgumentNullException.ThrowIfNull(targetKey);

        // A null query, or a query whose MaxEntries is null, passes this check. Only values of 0
        // or below throw.
        if (query?.MaxEntries is < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(query), query.MaxEntries, "MaxEntries must be at least 1.");
        }

        ThrowIfDisposed();

        return Run("GetHistory", stopwatch =>
        {
            // The key is trimmed for the lookup, but the rejection message below shows the
            // caller's untrimmed text.
            var key = targetKey.Trim();

            // Only to distinguish "no history for this target" from an unusable key — the view itself
            // would say the same for both.
            if (!TargetKeys.IsValidKey(key) || !_history.GetTargetKeys().Contains(key, StringComparer.Ordinal))
            {
                return Reject<HistoryView>("GetHistory", stopwatch, OperationOutcome.TargetUnavailable, Text("Target_ParseFailed", targetKey));
            }

            var view = _history.Query(key, query);

            return EngineResult<HistoryView>.Succeeded(view, stopwatch.Elapsed, HistoryWarning(view.Status, view.CorruptCopyPath));
        });
    }

    /// <summary>Lists the targets that have a history.</summary>
    public EngineResult<IReadOnlyList<HistoryTargetSummary>> GetHistoryTargets()
    {
        ThrowIfDisposed();

        return Run("GetHistoryTargets", stopwatch =>
        {
            var targets = _history.GetTargets();
            // GetTargets runs before this check, so an unavailable store yields whatever list it
            // returns together with a warning, not a failure.
            var warning = _history.EnsureAvailable() ? null : Text("History_Unavailable");

            return EngineResult<IReadOnlyList<HistoryTargetSummary>>.Succeeded(targets, stopwatch.Elapsed, warning);
        });
    }

    /// <summary>Renders the localized message of an entry (<see cref="OperationHistoryEntry.MessageKey"/>)
    /// in the display language. Null when the entry has no message key.</summary>
    public string? GetEntryMessage(OperationHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ThrowIfDisposed();

        // A null MessageArgs becomes an empty argument array, so the message is still formatted.
        return string.IsNullOrEmpty(entry.MessageKey)
            ? null
            : Text(entry.MessageKey, entry.MessageArgs?.Cast<object?>().ToArray() ?? []);
    }

    /// <summary>Plans the rollback of the batch with id <paramref name="batchId"/> on
    /// <paramref name="target"/> — the "undo". Nothing is changed. A batch that belongs to another target
    /// fails with "Rollback_WrongTarget"; the execution has to be started with the plan.</summary>
    /// <exception cref="ArgumentException"><paramref name="batchId"/> is null, empty or white space, or the
    /// target addresses an image file.</exception>
    public EngineResult<RollbackPlan> PlanRollback(UpdateTarget target, string batchId)
    {
        ThrowIfImageFile(target, nameof(target));
        ArgumentException.ThrowIfNullOrWhiteSpace(batchId);
        ThrowIfDisposed();

        // The id is trimmed once here. Planning, the batch lookup and the wrong-target search all
        // use the trimmed value.
        var id = batchId.Trim();

        return Run("PlanRollback", stopwatch =>
        {
            var read = _history.Read(target.Key);

            // Only NewerSchema and Unavailable stop planning. RecoveredFromBackup and StartedEmpty
            // go on and pass their warning along with the plan.
            if (read.Status == HistoryReadStatus.NewerSchema)
            {
                return Fail<RollbackPlan>("PlanRollback", stopwatch, "History_NewerSchema");
            }

            if (read.Status == HistoryReadStatus.Unavailable)
            {
                return Fail<RollbackPlan>("PlanRollback", stopwatch, "History_Unavailable");
            }

            var batch = RollbackPlanner.GetBatch(read.Entries, id);

            // An empty batch is answered by FailBatchNotFound, which searches the other targets to
            // choose the error text.
            if (batch.Count == 0)
            {
                return FailBatchNotFound(stopwatch, id, target.Key);
            }

            // The plan needs the package states of the target, which the overload with the
            // cancellation token reads before it plans.
            return PlanRollback(target, id, CancellationToken.None);
        });
    }

    /// <summary>Plans the rollback of a batch. Worker variant of <see cref="PlanRollback"/>.</summary>
    /// <exception cref="ArgumentException"><paramref name="batchId"/> is null, empty or white space, or the
    /// target addresses an image file.</exception>
    public Task<EngineResult<RollbackPlan>> PlanRollbackAsync(UpdateTarget target, string batchId)
    {
        ThrowIfImageFile(target, nameof(target));
        ArgumentException.ThrowIfNullOrWhiteSpace(batchId);

        // Validation runs on the calling thread, so bad arguments throw from this call instead of
        // faulting the returned task.
        return RunOnWorker(() => PlanRollback(target, batchId));
    }

    /// <summary>Executes a rollback plan: uninstalls the packages the batch installed, reinstalls the
    /// packages it removed from their recorded source files, and resets the hide flag of the Windows
    /// Updates the batch changed. <paramref name="plan"/> is newly resolved against the history before a
    /// single step is executed; a plan whose batch has been rolled back already is a successful no-op.
    /// Execution is serialized by the servicing lock of the instance; Busy and NotElevated are returned as
    /// results. Windows Update steps outside the running Windows are NotSupported and do not start the
    /// batch.</summary>
    /// <exception cref="ObjectDisposedException">The engine has been disposed.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="plan"/> is null.</exception>
    /// <exception cref="ArgumentException">The plan has no target or batch id, a step is null or has no
    /// item, or the target addresses an image file.</exception>
    public BatchResult ExecuteRollback(RollbackPlan plan, CancellationToken stopToken = default)
    {
        ThrowIfInvalidPlan(plan, nameof(plan));
        ThrowIfDisposed();

        var target = ResolveHistoryTarget(NormalizeTarget(plan.Target));
        var id = plan.BatchId.Trim();

        // The steps are resolved against the history as it is NOW — between planning and execution a
        // second execution of the same plan may already have rolled the batch back.
        var read = _history.Read(target.Key);
        var batch = RollbackPlanner.GetBatch(read.Entries, id);
        // Steps are resolved here, before RunBatch, because mayStopHost has to be known when the
        // batch starts. A null list means the batch id is not in this target's history. An empty
        // list means the batch is there but nothing is left to reverse.
        var steps = batch.Count > 0 ? RollbackPlanner.ResolveSteps(batch, plan.Steps, id) : null;
        // Only the Windows Update actions count toward mayStopHost. A plan made only of package
        // removals and reinstallations passes false.
        var mayStopHost = steps?.Any(step => !RollbackPlanner.IsPackageAction(step.Action)) == true;

        return RunBatch("ExecuteRollback", OperationType.Rollback, target, stopwatch =>
        {
            if (steps is null)
            {
                // A batch missing from a readable history gets the generic OperationFailed. Only
                // this method and FailBatchNotFound tell the wrong-target case apart; execution
                // does not.
                var error = read.Status == HistoryReadStatus.NewerSchema ? "History_NewerSchema"
                    : read.Status == HistoryReadStatus.Unavailable ? "History_Unavailable"
                    : "OperationFailed";

                var message = Text(error);

                ReportFailure("ExecuteRollback", message, $"batch {id} is not in the history of target {target.Key} ({read.Status})");

                return BatchResult.NotStarted(OperationType.Rollback, target, OperationOutcome.Failed, message, stopwatch.Elapsed);
            }

            if (steps.Count == 0)
            {
                // Nothing to do, but it is not a mismatch and not a failure either — succeeded no-op.
                Log?.Info("ExecuteRollback: nothing to do.");

                // Empty batch id, no items and all flags false. Nothing was run, so there is no
                // new batch to record.
                return BatchResult.Completed(string.Empty, OperationType.Rollback, target, [], false, false, false, false, false, stopwatch.Elapsed, null);
            }

            // The empty-steps check comes first, so a batch with nothing to reverse gets the plain
            // no-op without the "already rolled back" warning.
            if (RollbackPlanner.IsRolledBack(read.Entries, id))
            {
                // Already executed (for example a second call of the same plan) — the steps were resolved
                // as retries, so without this check the batch would be executed a *third* time.
                Log?.Info($"ExecuteRollback: batch {id} has been rolled back already.");

                return BatchResult.Completed(string.Empty, OperationType.Rollback, target, [], false, false, false, false, false, stopwatch.Elapsed, Text("Rollback_AlreadyRolledBack"));
            }

            // This passes the batch id as the history records it, taken from the first matching
            // entry, rather than the caller's trimmed id.
            return RunRollbackBatch(target, batch[0].BatchId, steps, stopToken, stopwatch);
        }, windowsUpdate: mayStopHost);
    }

    /// <summary>Executes a rollback plan on a worker.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="plan"/> is null.</exception>
    /// <exception cref="ArgumentException">The plan has no target or batch id, a step is null or has no
    /// item, or the target addresses an image file.</exception>
    public Task<BatchResult> ExecuteRollbackAsync(RollbackPlan plan, CancellationToken stopToken = default)
    {
        ThrowIfInvalidPlan(plan, nameof(plan));

        // The execution works on copies of the step lists, so later changes to the caller's plan do not
        // reach the running execution.
        var copy = plan with { Steps = [.. plan.Steps], NotReversible = [.. plan.NotReversible ?? []] };

        // The disposed check happens only on the worker inside ExecuteRollback, so a disposed
        // engine faults the task rather than throwing here.
        return RunOnWorker(() => ExecuteRollback(copy, stopToken));
    }

    /// <summary>Imports the legacy record file of the host application (in
    /// <see cref="ISystemEnvironment.LegacyHistoryDirectory"/>) into the history. Succeeded with the number
    /// of imported entries; a missing legacy directory or an unavailable history is a succeeded no-op with
    /// 0.</summary>
    public EngineResult<int> ImportLegacyHistory()
    {
        ThrowIfDisposed();

        return Run("ImportLegacyHistory", stopwatch =>
        {
            // A null, empty or white-space directory means there is no legacy file, and this
            // returns 0 without touching the history.
            if (string.IsNullOrWhiteSpace(_services.SystemEnvironment.LegacyHistoryDirectory))
            {
                return EngineResult<int>.Succeeded(0, stopwatch.Elapsed);
            }

            // Availability is checked before the importer is built, so an unusable store costs no
            // file reading.
            if (!_history.EnsureAvailable())
            {
                Log?.Info("ImportLegacyHistory: the history is unavailable; nothing imported.");

                return EngineResult<int>.Succeeded(0, stopwatch.Elapsed, Text("History_Unavailable"));
            }

            var importer = new LegacyHistoryImporter(_history, _services.SystemEnvironment);

            return EngineResult<int>.Succeeded(importer.Import(), stopwatch.Elapsed);
        });
    }

    /// <summary>The execution of a validated rollback plan.</summary>
    private BatchResult RunRollbackBatch(
        UpdateTarget target,
        string batchId,
        IReadOnlyList<RollbackCandidate> steps,
        CancellationToken stopToken,
        Stopwatch stopwatch)
    {
        // Sub-lists: removals and reinstallations are package work, the hide flags belong to
        // Windows Update.
        var packageItems = new List<PackageWorkItem>();
        var wuItems = new List<WuHideItem>();

        foreach (var step in steps)
        {
            var entry = step.Entry;

            switch (step.Action)
            {
                case RollbackAction.RemovePackage:

                    // Removal uses the step's item directly. Reinstallation below installs from
                    // the recorded source path and keeps the step's item as ItemKey.
                    packageItems.Add(new PackageWorkItem { Kind = PackageWorkKind.Remove, Item = step.Item, Title = entry.Title, KbArticleId = entry.KbArticleId });
                    break;

                case RollbackAction.ReinstallFromFile:

                    packageItems.Add(new PackageWorkItem
                    {
                        Kind = PackageWorkKind.Install,
                        Item = entry.SourcePath!.Trim(),
                        ItemKey = step.Item,
                        Title = entry.Title,
                        KbArticleId = entry.KbArticleId,
                        ExpectedSha256 = entry.SourceSha256!.Trim()
                    });
                    break;

                case RollbackAction.UnhideWindowsUpdate:
                case RollbackAction.HideWindowsUpdate:

                    // Update ids are normalized before the hide or unhide so they match the form
                    // Windows Update uses. The flag is true only for HideWindowsUpdate steps.
                    wuItems.Add(new WuHideItem(WuCriteria.NormalizeUpdateId(step.Item), step.Action == RollbackAction.HideWindowsUpdate, entry.Title, entry.KbArticleId));
                    break;
            }
        }

        var environment = _services.SystemEnvironment;

        // Windows PE and a mounted or external image have no Windows Update.
        if (wuItems.Count > 0 && (environment.IsWindowsPE || target is not LiveTarget))
        {
            Log?.Info("ExecuteRollback: NotSupported (Windows Update steps outside the running Windows).");

            return BatchResult.NotStarted(
                OperationType.Rollback, target, OperationOutcome.NotSupported, Text("Wu_NotSupportedForTarget"), stopwatch.Elapsed);
        }

        // A non-elevated caller is servicing preflight, not a WU logical failure.
        if (!environment.IsElevated)
        {
            Log?.Info("ExecuteRollback: NotElevated.");

            return BatchResult.NotStarted(OperationType.Rollback, target, OperationOutcome.NotElevated, Text("Servicing_NotElevated"), stopwatch.Elapsed);
        }

        Log?.Info($"ExecuteRollback {target.Kind} {target.Key}: batch {batchId}, {packageItems.Count} package step(s), {wuItems.Count} Windows Update step(s).");

        // The lock is taken only after the NotSupported and NotElevated returns, so those answers
        // come back at once even while another servicing operation holds it. The lease is disposed
        // when this method returns, which covers every path below.
        using var lockLease = _services.ServicingLock.TryAcquire(Options.ServicingLockTimeout, stopToken);

        if (lockLease is null)
        {
            Log?.Info("ExecuteRollback: Busy.");

            return BatchResult.NotStarted(OperationType.Rollback, target, OperationOutcome.Busy, Text("Servicing_Busy"), stopwatch.Elapsed);
        }

        var host = new PackageBatchHost(this);

        // The total counts package and Windows Update steps together, so skipped Windows Update
        // items still add up to the announced count.
        var run = new BatchRun(host, target, OperationType.Rollback, packageItems.Count + wuItems.Count, batchId);

        var executionSucceeded = true;
        var sessionRebootRequired = false;

        if (packageItems.Count > 0)
        {
            var opened = OpenServicingScope(target, ServicingAccess.Write, stopToken, lockLease);

            // A success without a scope is treated as a failed open. The outcome, error code and
            // exception of the open go unchanged into the NotStarted result.
            if (!opened.Success || opened.Value is null)
            {
                ReportScopeFailure("ExecuteRollback", opened);

                return BatchResult.NotStarted(OperationType.Rollback, target, opened.Outcome, opened.ErrorMessage ?? Text("OperationFailed"), stopwatch.Elapsed, opened.Exception, opened.ErrorCode);
            }

            // The session reboot flag is read inside the using block, while the scope is still
            // open.
            using (var scope = opened.Value)
            {
                var settings = new PackageWorkSettings
                {
                    ContinueOnError = true,

                    // Already-absent packages of a reversed install are already reversed — skip them.
                    AbsentIsSkipped = true,
                    WhenApplicabilityUnknown = Packages.ApplicabilityUnknownPolicy.Install
                };

                executionSucceeded = new PackageOperations(host).Execute(run, scope, packageItems, settings, stopToken);

                sessionRebootRequired = ReadSessionRebootRequired(scope);
            }

            // DetailCache is saved after the scope is disposed, and only when there was package
            // work.
            DetailCache?.Save();
        }

        if (wuItems.Count > 0)
        {
            // Windows Update steps run only after all package work succeeded, or when there was no
            // package work and executionSucceeded stays true.
            if (executionSucceeded)
            {
                RunWindowsUpdateHideItems(run, wuItems, stopToken);
            }
            else
            {
                // The package part stopped: the Windows Update steps are skipped, after a cancel as such,
                // otherwise as steps of a stopped batch.
                var reason = run.Cancelled ? "Operation_Skipped_AfterCancel" : "Dism_BatchStopped";

                // The skipped items are reported under the normalized update id, title and KB
                // number, like the items that did run.
                run.SkipRemaining(wuItems.Select(item => (item.UpdateId, item.Title, item.KbArticleId)).ToArray(), reason, run.Cancelled);
            }
        }

        // Reboot is reported only for the running Windows. For an image target a pending-reboot
        // outcome is folded into imageModified instead.
        var rebootRequired = target.Kind == UpdateTargetKind.Live
            && (sessionRebootRequired || run.Items.Any(item => item.Outcome == ItemOutcome.SucceededPendingReboot));

        // An image counts as modified as soon as one item succeeded, even when others failed.
        var imageModified = target.Kind != UpdateTargetKind.Live && run.AnySucceeded;

        var result = run.Complete(stopwatch, rebootRequired, imageModified);

        Log?.Info(
            $"Rollback batch {run.BatchId} of {batchId} on {target.Kind} {target.Key}: {result.Outcome}, {result.SucceededCount} succeeded, {result.FailedCount} failed, {result.SkippedCount} neutral, " +
            $"reboot {result.RebootRequired}, image modified {result.ImageModified}, history {result.HistoryRecorded}, in {result.Duration}.");

        return result;
    }

    /// <summary>Names the reason for a plan that matches no batch in the history of the target: the batch
    /// belongs to another target ("Rollback_WrongTarget") or to none at all.</summary>
    private EngineResult<RollbackPlan> FailBatchNotFound(Stopwatch stopwatch, string batchId, string targetKey)
    {
        // This reads the full history of every other target, so its cost grows with the number of
        // targets. Ordinal comparison matches the key lookup in GetHistory.
        foreach (var key in _history.GetTargetKeys())
        {
            if (string.Equals(key, targetKey, StringComparison.Ordinal))
            {
                continue;
            }

            if (RollbackPlanner.GetBatch(_history.Read(key).Entries, batchId).Count > 0)
            {
                Log?.Info($"PlanRollback: batch {batchId} belongs to target {key}, not {targetKey}.");

                return Fail<RollbackPlan>("PlanRollback", stopwatch, "Rollback_WrongTarget");
            }
        }

        Log?.Warning("PlanRollback: batch {0} is not in the history of any target.", batchId);

        return Fail<RollbackPlan>("PlanRollback", stopwatch, "OperationFailed");
    }

    /// <summary>Completes a mounted-image target that lacks its image file or index from the mount
    /// registry. If no such mount is known, the target is returned unchanged.</summary>
    private UpdateTarget ResolveHistoryTarget(UpdateTarget target)
    {
        // The target is returned unchanged in four cases: it is not a mounted image, it already
        // has both file and index, the mount path is unknown to the registry, or the registry
        // record is null. A target with only one of file and index is completed from the record,
        // which overwrites both values.
        if (target is not MountedImageTarget image
            || (image.ImageFilePath is not null && image.ImageIndex is not null)
            || !_mounts.TryFind(image.MountPath, out var record)
            || record is null)
        {
            return target;
        }

        var attributes = ToOwnedMount(record);

        return image with { ImageFilePath = attributes.ImageFilePath, ImageIndex = attributes.ImageIndex, IsOwnedByEngine = true };
    }

    /// <summary>Whether the servicing session has reboot work recorded. A scope that lost its session
    /// reports no reboot work.</summary>
    private static bool ReadSessionRebootRequired(Servicing.ServicingScope scope)
    {
        try
        {
            // A session disposed under the scope counts as "no reboot work" rather than failing
            // the whole rollback result.
            return scope.Session.RebootRequired;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>Checks that a rollback plan has a target, a batch id and steps that all name an item.</summary>
    private static void ThrowIfInvalidPlan(RollbackPlan plan, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(plan, parameterName);

        if (plan.Target is null)
        {
            throw new ArgumentException("The rollback plan has no target.", parameterName);
        }

        // The image-file check runs before the batch id and step checks, so a plan with several
        // faults reports the image file first.
        ThrowIfImageFile(plan.Target, parameterName);

        if (string.IsNullOrWhiteSpace(plan.BatchId))
        {
            throw new ArgumentException("The rollback plan has no batch id.", parameterName);
        }

        // A null step list throws here. An empty list passes and ends as the "nothing to do"
        // success.
        if (plan.Steps is null || plan.Steps.Any(step => step is null || string.IsNullOrWhiteSpace(step.Item)))
        {
            throw new ArgumentException("A step of the rollback plan is null or has no item.", parameterName);
        }
    }

    /// <summary>The warning text that goes with a history read status, or null when there is none.</summary>
    private string? HistoryWarning(HistoryReadStatus status, string? corruptCopyPath) => status switch
    {
        HistoryReadStatus.Unavailable => Text("History_Unavailable"),
        HistoryReadStatus.RecoveredFromBackup => Text("History_Recovered"),
        HistoryReadStatus.StartedEmpty => Text("History_StartedEmpty", corruptCopyPath ?? string.Empty),
        HistoryReadStatus.NewerSchema => Text("History_NewerSchema"),
        _ => null
    };

    // Mounting an .wim/.esd and releasing it with commit/discard

    /// <summary>Mounts an <c>.wim</c> or <c>.esd</c> file on an empty folder for offline servicing.</summary>
    /// <param name="target">The image file and 1-based image index.</param>
    /// <param name="readOnly"><c>true</c> mounts read-only; <c>false</c> mounts for editing.</param>
    public EngineResult<MountedImageTarget> MountImage(
        ImageFileTarget target,
        bool readOnly = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ThrowIfDisposed();

        return Run(nameof(MountImage), stopwatch => MountImageCore(target, readOnly, stopwatch, cancellationToken));
    }

    /// <summary>Worker variant of <see cref="MountImage(ImageFileTarget,bool,CancellationToken)"/>.</summary>
    public Task<EngineResult<MountedImageTarget>> MountImageAsync(
        ImageFileTarget target,
        bool readOnly = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        return RunOnWorker(() => MountImage(target, readOnly, cancellationToken));
    }

    /// <summary>Releases a mounted image, discarding the changes of an editing mount with
    /// <paramref name="commitChanges"/> false and committing them with true.</summary>
    public EngineResult ReleaseImage(MountedImageTarget target, bool commitChanges)
    {
        ArgumentNullException.ThrowIfNull(target);
        ThrowIfDisposed();

        return Run(nameof(ReleaseImage), stopwatch => ReleaseImageCore(target, commitChanges, stopwatch), false);
    }

    /// <summary>Worker variant of <see cref="ReleaseImage(MountedImageTarget,bool)"/>.</summary>
    public Task<EngineResult> ReleaseImageAsync(MountedImageTarget target, bool commitChanges)
    {
        ArgumentNullException.ThrowIfNull(target);
        return RunOnWorker(() => ReleaseImage(target, commitChanges));
    }

    /// <summary>Commits the changes of a mounted image without unmounting it.</summary>
    public EngineResult CommitImage(MountedImageTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        ThrowIfDisposed();

        return Run(nameof(CommitImage), stopwatch => CommitImageCore(target, stopwatch), false);
    }
}
