/*
 * Manages the engine's mounted images. It remounts and commits them, finds the engine's orphaned
 * mounts and tracks uncommitted changes. Private helpers mount with one retry, discard mounts,
 * clean up DISM mount points and check whether another running process holds a mount. The public
 * operations open a host scope from OpenHostScope, raise step and progress events, and turn
 * DismLayerException into failed results that carry DISM's error code. The shared mount registry
 * in _mounts keeps each mount's owner process id, mount time and modified flag. Those records are
 * checked against the mounts DISM lists, and PruneMountRegistry drops the entries DISM no longer
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.WinRE.Dism;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.UpdateManager.Library;

public sealed partial class UpdateManagerEngine
{
    /// <summary>Commits the changes of an offline image in the background.</summary>
    public Task<EngineResult> CommitImageAsync(MountedImageTarget target)
    {
        // The null check runs on the calling thread, so a null target throws from this method
        // before any background work is started.
        ArgumentNullException.ThrowIfNull(target);
        return RunOnWorker(() => CommitImage(target));
    }

    /// <summary>Remounts a mounted image.</summary>
    public EngineResult RemountImage(MountedImageTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        ThrowIfDisposed();

        return Run(nameof(RemountImage), stopwatch =>
        {
            // From here on, the log, the display name and the DISM call all use the target
            // returned by NormalizeTarget, not the caller's instance.
            var mount = (MountedImageTarget)NormalizeTarget(target);
            Logging.Internals.Log?.Info($"RemountImage {mount.MountPath}.");

            // The wait for the scope uses no cancellation token and no timeout argument, unlike
            // GetOrphanedMounts, which asks for TimeSpan.Zero.
            var scope = OpenHostScope(CancellationToken.None);
            if (!scope.Success || scope.Value is null)
            {
                return FromScopeFailure(nameof(RemountImage), stopwatch, scope);
            }

            // The scope is disposed on every path out of this block, including the failure return
            // in the catch.
            using (scope.Value)
            {
                // The remount is reported as step 1 of 1. Progress goes to 0 before the call and
                // to 1 only on success, so a failure returns with progress still at 0.
                RaiseStepChanged(1, 1, Text("Step_Remounting", GetImageDisplayName(mount)));
                RaiseProgress(0d);
                try
                {
                    scope.Value.Host.RemountImage(mount.MountPath);
                }
                catch (DismLayerException exception)
                {
                    // The host's last error is read inside the using block, while the scope that
                    // owns the host is still open.
                    Logging.Internals.Log?.Error(exception, "Remounting {0} failed: {1}",
                        mount.MountPath, DismHostScope.SafeLastError(scope.Value.Host));
                    // The error code is null when the exception carries none, and it is passed to
                    // Fail as is.
                    return Fail(nameof(RemountImage), stopwatch, "Image_MountFailed",
                        [], exception, DismErrors.TryGetErrorCode(exception));
                }

                RaiseProgress(1d);
                Logging.Internals.Log?.Info(
                    $"RemountImage: {mount.MountPath} remounted in {stopwatch.Elapsed}.");
                return EngineResult.Succeeded(stopwatch.Elapsed);
            }
        });
    }

    /// <summary>
    /// Lists the engine's own mounts that are no longer alive: either their owning process is gone or
    /// DISM reports the mount in a state other than ok. A mount of another application is never reported.
    /// </summary>
    public EngineResult<IReadOnlyList<MountedImageTarget>> GetOrphanedMounts(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        return Run(nameof(GetOrphanedMounts), stopwatch =>
        {
            // A token that is already cancelled throws here, before the servicing lock is
            // requested.
            cancellationToken.ThrowIfCancellationRequested();

            // Discovery must never block: when the servicing lock is busy, no mounts are listed.
            var scope = OpenHostScope(cancellationToken, TimeSpan.Zero);
            // A busy lock is reported as success with an empty list and a
            // Discovery_MountsUnavailable message, not as a failure.
            if (scope.Outcome == OperationOutcome.Busy)
            {
                Logging.Internals.Log?.Info(
                    "GetOrphanedMounts: servicing lock busy; no mounts listed.");
                return EngineResult<IReadOnlyList<MountedImageTarget>>.Succeeded(
                    [], stopwatch.Elapsed, Text("Discovery_MountsUnavailable"));
            }

            if (!scope.Success || scope.Value is null)
            {
                return FromScopeFailure<IReadOnlyList<MountedImageTarget>>(
                    nameof(GetOrphanedMounts), stopwatch, scope);
            }

            using (scope.Value)
            {
                // A registry that returns null and an empty registry both give an empty success
                // here, and in that case PruneMountRegistry is not run.
                var records = _mounts.TryReadAll();
                if (records is null || records.Count == 0)
                {
                    return EngineResult<IReadOnlyList<MountedImageTarget>>.Succeeded(
                        [], stopwatch.Elapsed);
                }

                // DISM's mount list is read once, then reused for every record and for the prune
                // that follows.
                var mounted = scope.Value.Host.GetMountedImages();
                var orphaned = new List<MountedImageTarget>();
                foreach (var record in records)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var info = mounted.FirstOrDefault(info =>
                        ImageMountRegistry.SamePath(info.MountPath, record.MountPath));
                    // A record whose path DISM does not list is never reported as orphaned;
                    // PruneMountRegistry drops its entry after the loop.
                    if (info is null)
                    {
                        continue;
                    }

                    var state = TargetDiscovery.MapMountState(info.MountStatus);
                    // A process id of zero or less counts as dead. Otherwise liveness is checked
                    // with the mount time plus MountOwnerStartTolerance. For example, a live owner
                    // whose mount DISM reports as not Ok is still orphaned, and so is an Ok mount
                    // whose owner has exited.
                    var ownerDead = record.ProcessId <= 0 ||
                                    !_services.SystemEnvironment.IsProcessAlive(
                                        record.ProcessId, record.MountedUtc + MountOwnerStartTolerance);
                    if (ownerDead || state != MountState.Ok)
                    {
                        // ToOwnedMount always sets State to Ok and uses the recorded read-only
                        // flag, so both are replaced with what DISM reports now.
                        orphaned.Add(ToOwnedMount(record) with
                        {
                            State = state,
                            IsReadOnly = info.MountMode == DismMountMode.ReadOnly
                        });
                    }
                }

                // Pruning runs only after every record was checked, so the loop above still sees
                // entries that are about to be dropped.
                PruneMountRegistry(mounted);
                Logging.Internals.Log?.Info(
                    $"GetOrphanedMounts: {orphaned.Count} orphaned mount(s) of {records.Count} engine mount(s).");
                return EngineResult<IReadOnlyList<MountedImageTarget>>.Succeeded(
                    orphaned, stopwatch.Elapsed);
            }
        });
    }

    /// <summary>
    /// Reports for a mounted image whether it carries changes that were not committed yet. When the
    /// mount registry cannot be read, a mount owned by the engine is treated as changed.
    /// </summary>
    public bool HasUncommittedChanges(MountedImageTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        ThrowIfDisposed();
        // TryFind returns false when the registry could not be read. An engine-owned mount then
        // counts as changed, so its changes are not treated as absent.
        if (!_mounts.TryFind(target.MountPath, out var record))
        {
            Logging.Internals.Log?.Warning(
                "The mount registry could not be read; {0} is treated as {1}.",
                target.MountPath, target.IsOwnedByEngine ? "changed" : "unchanged");
            return target.IsOwnedByEngine;
        }

        // A readable registry without an entry for this path gives a null record, which reports no
        // changes.
        return record?.Modified == true;
    }

    private void MarkMountModified(UpdateTarget target)
    {
        // Only mounts already in the registry are flagged. Other targets and unregistered mounts
        // are skipped without a log, and a failed SetModified is only logged.
        if (target is MountedImageTarget mount && _mounts.Contains(mount.MountPath) &&
            !_mounts.SetModified(mount.MountPath, true))
        {
            Logging.Internals.Log?.Warning(
                "The uncommitted-changes flag of {0} could not be set.", mount.MountPath);
        }
    }

    /// <summary>
    /// Mounts an image. A mount that fails is retried once after cleaning up the DISM mount points.
    /// </summary>
    private static void MountWithRetry(
        IDismHost host,
        ImageFileTarget image,
        string folder,
        bool readOnly,
        BatchProgress progress,
        CancellationToken cancellationToken)
    {
        // A first attempt that succeeds returns at once, without any cleanup.
        try
        {
            host.MountImage(image.ImageFilePath, folder, image.ImageIndex, readOnly,
                DismMountImageOptions.None, progress, cancellationToken);
            return;
        }
        catch (DismMountException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Only a DismMountException is retried, and only while the token is not cancelled. Any
            // other exception, or a failure after cancellation, propagates from the first attempt.
            Logging.Internals.Log?.Warning(exception,
                "Mounting {0} failed ({1}); mount points are cleaned up and the mount is tried once more",
                image.ImageFilePath, DismHostScope.SafeLastError(host));
        }

        try // best effort: the retry is attempted even when the cleanup fails
        {
            // A cleanup failure is logged and swallowed, so the retry still runs.
            host.CleanupMountpoints();
        }
        catch (DismLayerException exception)
        {
            Logging.Internals.Log?.Warning(exception, "Cleaning up the mount points failed");
        }

        // Cancellation is checked again between the cleanup and the retry. A second mount failure
        // propagates to the caller unchanged.
        cancellationToken.ThrowIfCancellationRequested();
        host.MountImage(image.ImageFilePath, folder, image.ImageIndex, readOnly,
            DismMountImageOptions.None, progress, cancellationToken);
    }

    /// <summary>
    /// Discards a mount when DISM still lists it as mounted and then removes its folder.
    /// </summary>
    private void DiscardMount(IDismHost host, string folder)
    {
        try
        {
            // The unmount is attempted only when DISM still lists the folder. An unlisted folder
            // skips straight to the folder removal.
            if (host.GetMountedImages().Any(info =>
                    ImageMountRegistry.SamePath(info.MountPath, folder)))
            {
                host.UnmountImage(folder, false, null, CancellationToken.None);
                Logging.Internals.Log?.Info("The mount at {0} was discarded.", folder);
            }
        }
        catch (DismLayerException exception)
        {
            // When DISM refuses, the mount points are cleaned up.
            Logging.Internals.Log?.Warning(exception,
                "The mount at {0} could not be discarded ({1}); mount points are cleaned up",
                folder, DismHostScope.SafeLastError(host));
            try
            {
                // This is the fallback when listing or unmounting threw. A failure here is only
                // logged.
                host.CleanupMountpoints();
            }
            catch (DismLayerException cleanupException)
            {
                Logging.Internals.Log?.Warning(cleanupException, "Cleaning up the mount points failed");
            }
        }

        // The folder removal runs on every path, whether the unmount, the cleanup or the listing
        // succeeded or not.
        _mounts.TryDeleteMountDirectory(folder);
    }

    /// <summary>
    /// Cleans up the DISM mountpoints when a mount could not be discarded: DISM itself is the source
    /// of truth about whether the image is still mounted afterwards. Returns true when the
    /// folder is no longer listed as mounted.
    /// </summary>
    private static bool TryCleanupAfterFailedDiscard(IDismHost host, string mountPath)
    {
        // The result depends on listing DISM's mounts again after the cleanup, not on whether the
        // cleanup itself threw.
        Logging.Internals.Log?.Warning(
            "Discarding {0} failed; DISM's mount points are cleaned up.", mountPath);
        try
        {
            host.CleanupMountpoints();
        }
        catch (DismLayerException cleanupException)
        {
            Logging.Internals.Log?.Warning(cleanupException, "Cleaning up the mount points failed");
        }

        try
        {
            // Path matching goes through ImageMountRegistry.SamePath, the same comparison used
            // when orphaned mounts are found.
            if (host.GetMountedImages().Any(info =>
                    ImageMountRegistry.SamePath(info.MountPath, mountPath)))
            {
                Logging.Internals.Log?.Warning(
                    "{0} is still mounted after the cleanup of the mount points.", mountPath);
                return false;
            }
        }
        catch (DismLayerException listException)
        {
            Logging.Internals.Log?.Warning(listException,
                "The mounted images could not be listed after the cleanup of the mount points");
            // A listing failure returns false, so the caller goes on as if the folder were still
            // mounted.
            return false;
        }

        Logging.Internals.Log?.Info(
            "{0} was discarded by the cleanup of the mount points.", mountPath);
        return true;
    }

    /// <summary>
    /// Reports whether the registered mount is held by another instance that is still running and
    /// whose mount DISM does not report as damaged. The owner's start time is compared with a tolerance.
    /// </summary>
    private bool IsHeldByOtherLiveProcess(IDismHost host, ImageMountRecord record)
    {
        // A non-positive process id, this process's own id, or an owner that is no longer running
        // all count as not held by another instance.
        if (record.ProcessId <= 0 ||
            record.ProcessId == Environment.ProcessId ||
            !_services.SystemEnvironment.IsProcessAlive(
                record.ProcessId, record.MountedUtc + MountOwnerStartTolerance))
        {
            return false;
        }

        try
        {
            var info = host.GetMountedImages().FirstOrDefault(info =>
                ImageMountRegistry.SamePath(info.MountPath, record.MountPath));
            // With a live owner, the mount counts as held when DISM does not list it or lists it
            // as Ok. Any other state reports false.
            return info is null ||
                TargetDiscovery.MapMountState(info.MountStatus) == MountState.Ok;
        }
        catch (DismLayerException exception)
        {
            Logging.Internals.Log?.Warning(exception,
                "The mounted images could not be listed to check the owner of {0}", record.MountPath);
            return true; // be conservative
        }
    }

    /// <summary>
    /// Remounts an image before it is unmounted, best effort: a failure is only logged.
    /// </summary>
    private static void TryRemount(IDismHost host, string mountPath)
    {
        try
        {
            // A failed remount is only logged; the caller goes ahead with the unmount anyway.
            host.RemountImage(mountPath);
            Logging.Internals.Log?.Info("Mount {0} remounted before the unmount.", mountPath);
        }
        catch (DismLayerException exception)
        {
            Logging.Internals.Log?.Warning(exception,
                "Remounting {0} before the unmount failed", mountPath);
        }
    }

    /// <summary>
    /// Drops registry entries of folders DISM no longer lists as mounted and removes the empty
    /// folders that are left in that case.
    /// </summary>
    private void PruneMountRegistry(IReadOnlyList<DismMountedImageInfo> mounted)
    {
        // Blank paths are dropped before the registry sees them. For example, if DISM lists C:\m1
        // and one entry with an empty path, only C:\m1 is passed on, and registry entries for
        // every other path are removed.
        var mountedPaths = mounted.Select(info => info.MountPath).Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        foreach (var removed in _mounts.RemoveMissing(mountedPaths!))
        {
            Logging.Internals.Log?.Info(
                "Engine mount {0} of {1} is no longer listed by DISM; its registry entry was dropped.",
                removed.MountPath, removed.ImageFilePath);
            // Each dropped entry also has its folder deletion attempted, through the same
            // TryDeleteMountDirectory call that DiscardMount uses.
            _mounts.TryDeleteMountDirectory(removed.MountPath);
        }
    }

    /// <summary>
    /// The image file is kept only when it is not blank, and the index only when the file is kept
    /// and the index is positive. For example, "x.wim" with index 0 yields a null ImageIndex. State
    /// is always Ok here, and callers override it.
    /// </summary>
    private static MountedImageTarget ToOwnedMount(ImageMountRecord record) =>
        new(ImageMountRegistry.NormalizePath(record.MountPath))
        {
            ImageFilePath = string.IsNullOrWhiteSpace(record.ImageFilePath) ? null : record.ImageFilePath,
            ImageIndex = string.IsNullOrWhiteSpace(record.ImageFilePath) || record.ImageIndex <= 0
                ? null : record.ImageIndex,
            IsReadOnly = record.ReadOnly,
            IsOwnedByEngine = true,
            State = MountState.Ok
        };

    /// <summary>
    /// The image's display path is used only when both the file and a positive index are present;
    /// otherwise the mount path is shown.
    /// </summary>
    private static string GetImageDisplayName(MountedImageTarget mount) =>
        mount.ImageFilePath is { } imageFile && mount.ImageIndex is > 0 and var imageIndex
            ? new ImageFileTarget(imageFile, imageIndex).DisplayPath
            : mount.MountPath;

    private static bool SameImageFile(string? first, string? second)
    {
        // A blank value never matches, not even another blank value.
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        // Device prefixes are stripped first. If normalization fails, the stripped string is
        // compared as is, ignoring case.
        first = TargetKeys.StripDevicePrefix(first);
        second = TargetKeys.StripDevicePrefix(second);
        var normalizedFirst = TargetKeys.TryNormalizeFilePath(first, out var a) ? a : first;
        var normalizedSecond = TargetKeys.TryNormalizeFilePath(second, out var b) ? b : second;
        return string.Equals(normalizedFirst, normalizedSecond, StringComparison.OrdinalIgnoreCase);
    }

    private static (string TextKey, string[] Arguments) GetDismFailureText(int? errorCode)
    {
        // Without an error code, the generic OperationFailed text is used with no arguments.
        if (errorCode is null)
        {
            return ("OperationFailed", []);
        }

        var mapping = DismErrors.Describe(errorCode.Value);
        // The mapping's text arguments are copied into a new array for the tuple.
        return (mapping.TextKey, [.. mapping.TextArguments]);
    }

    /// <summary>
    /// Each entry gets a fresh GUID in "N" format, 32 hex digits without hyphens. It is keyed by
    /// the image file path, or by the mount path when there is none, and null message arguments
    /// become an empty list.
    /// </summary>
    private OperationHistoryEntry CreateImageEntry(
        MountedImageTarget mount,
        OperationType operation,
        ItemOutcome outcome,
        int? errorCode = null,
        string? textKey = null,
        IReadOnlyList<string>? messageArgs = null,
        string? detail = null) =>
        NewHistoryEntry(mount, Guid.NewGuid().ToString("N"), operation, outcome, mount.ImageFilePath ?? mount.MountPath) with
        {
            Title = GetImageDisplayName(mount),
            ErrorCode = errorCode,
            MessageKey = textKey,
            MessageArgs = messageArgs ?? [],
            Detail = detail
        };
}
