using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library;

public sealed partial class UpdateManagerEngine
{
    /// <summary>
    /// Plans the rollback of a recorded batch on <paramref name="target"/> from its history and,
    /// where needed, the current package states.
    /// </summary>
    /// <param name="target">The target whose history holds <paramref name="id"/>.</param>
    /// <param name="id">The identifier of the batch.</param>
    /// <param name="cancellationToken">The signal and deadline that can stop this call.</param>
    public EngineResult<RollbackPlan> PlanRollback(UpdateTarget target, string id, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(id);
        return RequireWritable(null, target, false, "PlanRollback", QuickTimeout, cancellationToken, (stopwatch) =>
        {
            // The history is keyed by the resolved target, so resolution happens before any read.
            UpdateTarget normalized = ResolveHistoryTarget(NormalizeTarget(target));
            Internals.Log?.Info($"PlanRollback {normalized.Kind} {normalized.Key}: batch {id}.");

            ServicingScope? scope = null;

            try
            {
                // A mount without its image file and index is resolved through the host.
                if (normalized is MountedImageTarget and not { ImageFilePath: not null, ImageIndex: not null })
                {
                    // CancellationToken.None lets the scope open even when the caller's token is
                    // already signalled; only the outer deadline applies here.
                    EngineResult<ServicingScope> opened = OpenServicingScope(normalized, ServicingAccess.Read, CancellationToken.None);
                    if (!opened.Success || opened.Value is null)
                    {
                        return FromScopeFailure<RollbackPlan>("PlanRollback", stopwatch, opened);
                    }

                    scope = opened.Value;
                    normalized = ResolveMountIdentity(scope.Host, normalized);
                }

                HistoryReadResult read = _history.Read(normalized.Key);
                // Unavailable history or a newer schema stops the plan; any other status goes on
                // and surfaces as a warning on the result.
                if (read.Status is HistoryReadStatus.Unavailable or HistoryReadStatus.NewerSchema)
                {
                    string reason = read.Status == HistoryReadStatus.Unavailable ? "History_Unavailable" : "History_NewerSchema";
                    return Fail<RollbackPlan>("PlanRollback", stopwatch, reason);
                }

                IReadOnlyList<OperationHistoryEntry> batch = RollbackPlanner.GetBatch(read.Entries, id);
                // An empty batch means the identifier is not in this target's history.
                if (batch.Count == 0)
                {
                    return FailBatchNotFound(stopwatch, id, normalized.Key);
                }

                // A batch recorded for another target is refused.
                if (!string.Equals(batch[0].TargetKey, normalized.Key, StringComparison.Ordinal))
                {
                    Internals.Log?.Info($"PlanRollback: batch {id} was recorded for target {batch[0].TargetKey}, not {normalized.Key}.");
                    return Fail<RollbackPlan>("PlanRollback", stopwatch, "Rollback_WrongTarget");
                }

                PackageSnapshot? snapshot = null;

                // Package states are read only when the planner asks for them; otherwise no
                // session is opened at all.
                if (RollbackPlanner.NeedsPackageStates(read.Entries, batch))
                {
                    // A scope already opened for the mount identity is reused instead of opening a
                    // second one.
                    if (scope is null)
                    {
                        EngineResult<ServicingScope> opened = OpenServicingScope(normalized, ServicingAccess.Read, CancellationToken.None);
                        if (!opened.Success || opened.Value is null)
                        {
                            return FromScopeFailure<RollbackPlan>("PlanRollback", stopwatch, opened);
                        }

                        scope = opened.Value;
                    }

                    snapshot = PackageSnapshot.Take(scope.Session);
                }

                // The states are in; plan the steps without holding the session.
                scope?.Dispose();
                scope = null;

                // Files can only be restored on a live system outside Windows PE.
                bool canRestoreFiles = normalized is LiveTarget && !_services.SystemEnvironment.IsWindowsPE;
                RollbackPlanner planner = new(Text, _services.SystemEnvironment.FileExists, (path, sha256) => FileHash.Matches(path, sha256));
                RollbackPlan plan = planner.Plan(normalized, id, read.Entries, snapshot, canRestoreFiles);
                Internals.Log?.Info($"PlanRollback {normalized.Key} batch {plan.BatchId} ({plan.OriginalOperation}): {plan.Steps.Count} step(s), {plan.NotReversible.Count} not reversible ({string.Join(", ", plan.NotReversible.Select(step => step.ReasonKey).Distinct())}), in {stopwatch.Elapsed}.");

                // The history status and any corrupt copy path travel with a successful plan as
                // its warning.
                return EngineResult<RollbackPlan>.Succeeded(plan, stopwatch.Elapsed, HistoryWarning(read.Status, read.CorruptCopyPath));
            }
            finally
            {
                // Every early return inside the try still releases a scope that is open.
                scope?.Dispose();
            }
        });
    }

#if false // stays out of the build: ExecuteRollback in UpdateManagerEngine.History.cs does the same
    /// <summary>
    /// Reverses a successful operation through a servicing job in the file's rollback mode.
    /// </summary>
    /// <param name="copy">The confirmed plan.</param>
    /// <param name="stopToken">The stop signal; cancels and discards the job.</param>
    public BatchResult RollbackOperation(RollbackPlan copy, CancellationToken stopToken)
    {
        ArgumentNullException.ThrowIfNull(copy);
        // The rollback runs as a batch mutation on the plan's own target, not on a target passed
        // in separately.
        return RunBatchMutation(copy.Target, "Step_RollbackHeadline", Log.Operation.Rollback, stopToken, () => ExecuteRollback(copy, stopToken));
    }
#endif

    /// <summary>
    /// Mounts one image file, unless the engine finds the same image index already mounted — then
    /// that mount is reused instead of mounted again.
    /// </summary>
    /// <param name="target">The image and index; the mount point is created and registered at this level.</param>
    /// <param name="readOnly">Whether the mount is opened read-only.</param>
    /// <param name="cancellationToken">The signal and deadline that can stop this call.</param>
    /// <param name="started">The stopwatch of the calling operation, which the result's duration continues.</param>
    private EngineResult<MountedImageTarget> MountImageCore(ImageFileTarget target, bool readOnly, System.Diagnostics.Stopwatch started, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        return RequireWritable(started, null, false, "MountImage", QuickTimeout, cancellationToken, (stopwatch) =>
        {
            ImageFileTarget image = (ImageFileTarget)NormalizeTarget(target);
            Internals.Log?.Info($"MountImage {image.Key}: {image.ImageFilePath} index {image.ImageIndex}, {(readOnly ? "read-only" : "read/write")}.");

            if (GetImageFileRejection(image.ImageFilePath, out OperationOutcome outcome) is { } rejection)
            {
                return Reject<MountedImageTarget>("MountImage", stopwatch, outcome, rejection);
            }

            // Image indexes start at 1; zero or a negative value is refused before the host is
            // opened.
            if (image.ImageIndex < 1)
            {
                return Fail<MountedImageTarget>("MountImage", stopwatch, "Image_IndexInvalid", [image.ImageIndex]);
            }

            EngineResult<DismHostScope> opened = OpenHostScope(cancellationToken);
            if (!opened.Success || opened.Value is null)
            {
                return FromScopeFailure<MountedImageTarget>("MountImage", stopwatch, opened);
            }

            using DismHostScope scope = opened.Value;
            IDismHost host = scope.Host;

            RaiseStepChanged(1, 1, Text("Step_Mounting", image.DisplayPath));
            BatchProgress progress = CreateBatchProgress(1);
            progress.BeginItem(0);

            // The same image index already mounted: reuse that mount instead of mounting it again.
            DismMountedImageInfo? existing = host.GetMountedImages().FirstOrDefault(info => info.ImageIndex == image.ImageIndex && SameImageFile(info.ImageFilePath, image.ImageFilePath));
            if (existing is not null)
            {
                // IsOwnedByEngine follows whether the mount path is registered; a foreign mount is
                // reused but not taken over.
                MountedImageTarget reused = TargetDiscovery.ToMountTarget(existing, _mounts.Contains(existing.MountPath)) with { IsReused = true };
                progress.Complete();
                Internals.Log?.Info($"MountImage: {image.ImageFilePath} index {image.ImageIndex} is already mounted at {reused.MountPath} ({(reused.IsOwnedByEngine ? "engine" : "foreign")} mount, {reused.State}); reused.");
                return EngineResult<MountedImageTarget>.Succeeded(reused, stopwatch.Elapsed);
            }

            // Only a file that is gone is "no longer available"; every other failure says what it is.
            IReadOnlyList<DismImageInfo> images;

            try
            {
                images = host.GetImageInfo(image.ImageFilePath);
            }
            catch (DismLayerException) when (!_services.SystemEnvironment.FileExists(image.ImageFilePath))
            {
                return Reject<MountedImageTarget>("MountImage", stopwatch, OperationOutcome.TargetUnavailable, Text("Target_Unavailable"));
            }

            // When the host lists no images the index cannot be checked here and the mount itself
            // decides.
            if (images.Count > 0 && FindImageIndex(images, image.ImageIndex) is null)
            {
                return Fail<MountedImageTarget>("MountImage", stopwatch, "Image_IndexInvalid", [image.ImageIndex]);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // No mount directory is created unless the mount root is available; either failing
            // ends the call with the same untrusted-directory failure.
            string? mountPath = _mounts.EnsureAvailable() ? _mounts.TryCreateMountDirectory() : null;
            if (mountPath is null)
            {
                return Fail<MountedImageTarget>("MountImage", stopwatch, "Image_MountDirectoryUntrusted");
            }

            try
            {
                MountWithRetry(host, image, mountPath, readOnly, progress, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Every failure path discards the half-made mount before leaving, so no directory
                // is left mounted without a record.
                DiscardMount(host, mountPath);
                throw;
            }
            catch (DismLayerException exception)
            {
                Internals.Log?.Error(exception, "Mounting {0} index {1} failed: {2}", image.ImageFilePath, image.ImageIndex, DismHostScope.SafeLastError(host));
                DiscardMount(host, mountPath);
                // A layer failure becomes a failed result with the host's error code; any other
                // exception is rethrown after cleanup.
                return Fail<MountedImageTarget>("MountImage", stopwatch, "Image_MountFailed", [], exception, DismErrors.TryGetErrorCode(exception));
            }
            catch (Exception)
            {
                DiscardMount(host, mountPath);
                throw;
            }

            ImageMountRecord record = new()
            {
                MountPath = mountPath,
                ImageFilePath = image.ImageFilePath,
                ImageIndex = image.ImageIndex,
                ReadOnly = readOnly,
                MountedUtc = _services.Time.GetUtcNow(),
                ProcessId = Environment.ProcessId,
                HostName = Options.HostName,
                Modified = false,
            };

            // An uncommitted mount outliving its registration would be one the engine no longer knows about.
            if (!_mounts.Register(record))
            {
                Internals.Log?.Error($"The mount of {image.ImageFilePath} at {mountPath} could not be registered; it is discarded again.");
                DiscardMount(host, mountPath);
                return Fail<MountedImageTarget>("MountImage", stopwatch, "Image_MountFailed");
            }

            progress.Complete();

            // A fresh mount is always owned by the engine and starts in the Ok state.
            MountedImageTarget result = new(mountPath)
            {
                ImageFilePath = image.ImageFilePath,
                ImageIndex = image.ImageIndex,
                IsReadOnly = readOnly,
                IsOwnedByEngine = true,
                State = MountState.Ok,
            };

            Internals.Log?.Info($"MountImage: {image.ImageFilePath} index {image.ImageIndex} mounted at {mountPath} in {stopwatch.Elapsed}.");
            return EngineResult<MountedImageTarget>.Succeeded(result, stopwatch.Elapsed);
        });
    }

}
