using System.Diagnostics;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.Shared.WinRE.Dism;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.Shared.UpdateManager.Library;

/// <summary>
/// The single entry point of the library: inspects servicing targets, reads image files and drives Windows Update.
/// </summary>
public sealed partial class UpdateManagerEngine : IDisposable
{
    /// <summary>
    /// Lists the indexes of an image file through the DISM host.
    /// <para>
    /// <b>Marshals to the worker thread</b>: it runs DISM, which needs the session's COM apartment.
    /// </para>
    /// </summary>
    public Task<EngineResult<IReadOnlyList<ImageIndexInfo>>> GetImageIndexesAsync(
        string imageFilePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imageFilePath);
        return RunOnWorker(() => GetImageIndexes(imageFilePath, cancellationToken));
    }

    /// <summary>Appends the mount points known to DISM, marking the session's own mounts.</summary>
    private string? DiscoverMounts(List<TargetInfo> targets, CancellationToken cancellationToken)
    {
        // A zero timeout means discovery never waits for the host. When another operation holds
        // it, the mounts are skipped with a generic message instead of blocking the whole
        // discovery.
        var opened = OpenHostScope(cancellationToken, TimeSpan.Zero);
        if (!opened.Success || opened.Value is not { } host)
        {
            Log?.Info($"{nameof(DiscoverTargets)}: mount points skipped ({opened.Outcome}).");
            // Busy gets the generic message even if an error message is present; other failures
            // prefer the scope's own message.
            return opened.Outcome == OperationOutcome.Busy
                ? Text("Discovery_MountsUnavailable")
                : opened.ErrorMessage ?? Text("Discovery_MountsUnavailable");
        }

        using (host)
        {
            IReadOnlyList<DismMountedImageInfo> mounted;
            try
            {
                mounted = host.Host.GetMountedImages();
            }
            catch (DismLayerException ex)
            {
                Log?.Error(ex, "DISM mount points could not be listed: {0}", DismHostScope.SafeLastError(host.Host));
                return DescribeFailure(ex);
            }

            // A registry that cannot be read counts as empty, so no mount is marked as the
            // session's own and no pruning happens.
            var records = _mounts.TryReadAll() ?? Array.Empty<ImageMountRecord>();
            var mounts = new List<TargetInfo>();
            // Entries with no mount path are dropped. The rest are sorted case-insensitively so
            // the listing order is stable between calls.
            foreach (var info in mounted.Where(i => !string.IsNullOrWhiteSpace(i.MountPath))
                                        .OrderBy(i => i.MountPath, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A mount belongs to the session when any registry record names the same path,
                // compared through SamePath rather than by plain string equality.
                var ours = records.Any(record => ImageMountRegistry.SamePath(record.MountPath, info.MountPath));
                var target = TargetDiscovery.ToMountTarget(info, ours);
                mounts.Add(_discovery.DescribeMount(target, DetectMountOs(host.Host, target)));
            }

            // Prune the registry against the mount points DISM reports.
            if (records.Count > 0)
                PruneMountRegistry(mounted);

            // Targets are appended only after every mount was described, so a cancellation or
            // failure midway leaves the caller's list unchanged.
            targets.AddRange(mounts);
            // Null signals success; any string returned is a reason to show in place of the mount
            // points.
            return null;
        }
    }

    // --------------------------------------------------------------- target inspection

    private EngineResult<TargetInfo> InspectLive(Stopwatch stopwatch)
    {
        var describedLive = _discovery.DescribeLive();
        if (describedLive is null)
            return Reject<TargetInfo>(nameof(InspectTarget), stopwatch, OperationOutcome.TargetUnavailable,
                Text("Target_Unavailable"));
        return EngineResult<TargetInfo>.Succeeded(describedLive, stopwatch.Elapsed);
    }

    private EngineResult<TargetInfo> InspectOfflineWindows(OfflineWindowsTarget windows, Stopwatch stopwatch)
    {
        // On full Windows the running system cannot be serviced as an offline target; Windows PE is not checked.
        if (!_services.SystemEnvironment.IsWindowsPE &&
            _discovery.IsRunningSystem(windows.RootPath, windows.VolumeId))
        {
            return Reject<TargetInfo>(nameof(InspectTarget), stopwatch, OperationOutcome.NotSupported,
                Text("Target_RunningSystemIsLive"));
        }

        if (!_discovery.HasWindows(windows.RootPath))
        {
            return Reject<TargetInfo>(nameof(InspectTarget), stopwatch, OperationOutcome.TargetUnavailable,
                Text("Target_NoWindowsFound", windows.RootPath));
        }

        return EngineResult<TargetInfo>.Succeeded(new TargetInfo
        {
            Target = windows,
            IsAvailable = true,
            Os = _discovery.DetectKernelVersion(windows.RootPath)
        }, stopwatch.Elapsed);
    }

    private EngineResult<TargetInfo> InspectMount(MountedImageTarget mount, Stopwatch stopwatch, CancellationToken cancellationToken)
    {
        var resolved = mount;
        OsVersionInfo? os;

        if (_services.SystemEnvironment.IsElevated)
        {
            var opened = OpenHostScope(cancellationToken);
            if (!opened.Success || opened.Value is not { } host)
                return FromScopeFailure<TargetInfo>(nameof(InspectTarget), stopwatch, opened);
            using (host)
            {
                var info = host.Host.GetMountedImages().FirstOrDefault(i => ImageMountRegistry.SamePath(i.MountPath, mount.MountPath));
                // A path DISM no longer lists is still described as a healthy, writable mount not
                // owned by the engine. Only a listed mount takes its state and ownership from DISM
                // and the registry.
                resolved = info is null
                    ? mount with { State = MountState.Ok, IsReadOnly = false, IsOwnedByEngine = false }
                    : TargetDiscovery.ToMountTarget(info, _mounts.Contains(info.MountPath));

                os = DetectMountOs(host.Host, resolved);
            }
        }
        else
        {
            // Without elevation DISM is not used; the kernel build of the tree is read instead.
            os = resolved.State == MountState.Ok ? _discovery.DetectKernelVersion(resolved.MountPath) : null;
        }

        // The Windows check applies only to healthy mounts. A broken or stale mount is still
        // described, so its state can be reported.
        if (resolved.State == MountState.Ok && !_discovery.HasWindows(resolved.MountPath))
        {
            return Reject<TargetInfo>(nameof(InspectTarget), stopwatch, OperationOutcome.TargetUnavailable,
                Text("Target_NoWindowsFound", resolved.MountPath));
        }

        return EngineResult<TargetInfo>.Succeeded(_discovery.DescribeMount(resolved, os), stopwatch.Elapsed);
    }

    private EngineResult<TargetInfo> InspectImageFile(ImageFileTarget image, Stopwatch stopwatch, CancellationToken cancellationToken)
    {
        // ESD and unrecognised files are turned away before DISM is opened.
        if (GetImageFileRejection(image.ImageFilePath, out var outcome) is { } reason)
            return Reject<TargetInfo>(nameof(InspectTarget), stopwatch, outcome, reason);

        // Indexes are 1-based. Zero and negative values fail here without opening DISM.
        if (image.ImageIndex < 1)
            return Fail<TargetInfo>(nameof(InspectTarget), stopwatch,
                "Image_IndexInvalid", new object[] { image.ImageIndex });

        var opened = OpenHostScope(cancellationToken);
        if (!opened.Success || opened.Value is not { } host)
            return FromScopeFailure<TargetInfo>(nameof(InspectTarget), stopwatch, opened);
        using (host)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<DismImageInfo> images;
            try
            {
                images = host.Host.GetImageInfo(image.ImageFilePath);
            }
            catch (DismLayerException) when (!_services.SystemEnvironment.FileExists(image.ImageFilePath))
            {
                // The image file is gone since it was checked.
                return Reject<TargetInfo>(nameof(InspectTarget), stopwatch, OperationOutcome.TargetUnavailable,
                    Text("Target_Unavailable"));
            }

            var info = FindImageIndex(images, image.ImageIndex);
            if (info is null)
                return Fail<TargetInfo>(nameof(InspectTarget), stopwatch,
                    "Image_IndexInvalid", new object[] { image.ImageIndex });

            return EngineResult<TargetInfo>.Succeeded(new TargetInfo
            {
                Target = image,
                IsAvailable = true,
                Os = OsVersionDetector.FromImageInfo(info)
            }, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Finds the entry with the given index; when no entry matches and every entry reports index <c>0</c>,
    /// the index is taken as a 1-based position.
    /// </summary>
    private static DismImageInfo? FindImageIndex(IReadOnlyList<DismImageInfo> images, int imageIndex)
    {
        var image = images.FirstOrDefault(info => info.ImageIndex == imageIndex);
        // Fallback for hosts that report index 0 for every entry. Example: images reported as [0,
        // 0, 0] and imageIndex 2 gives images[1]. If any entry has a nonzero index, no positional
        // match is made and the result is null.
        return image ?? (imageIndex >= 1 && imageIndex <= images.Count && images.All(info => info.ImageIndex == 0)
            ? images[imageIndex - 1]
            : null);
    }

    /// <summary>Maps a DISM image entry to the engine's per-index summary.</summary>
    private static ImageIndexInfo ToImageIndexInfo(DismImageInfo image) => new()
    {
        Index = image.ImageIndex,
        Name = string.IsNullOrWhiteSpace(image.ImageName) ? null : image.ImageName,
        Description = string.IsNullOrWhiteSpace(image.ImageDescription) ? null : image.ImageDescription,
        EditionId = string.IsNullOrWhiteSpace(image.EditionId) ? null : image.EditionId,
        Version = image.ProductVersion is { Major: > 0 } version ? version : null,
        Architecture = OsVersionDetector.GetArchitecture(image.Architecture),
        Languages = (image.Languages ?? Array.Empty<string>()).Where(language => !string.IsNullOrWhiteSpace(language)).ToArray(),
        SizeBytes = image.ImageSize,
    };

    /// <summary>
    /// The operating system a mounted tree holds: DISM's entry for the source image when the mount names its file
    /// and index, otherwise the kernel build of the tree. Null for a mount that is not in a healthy state.
    /// </summary>
    private OsVersionInfo? DetectMountOs(IDismHost host, MountedImageTarget mount)
    {
        if (mount.State != MountState.Ok)
            return null;

        // DISM's image entry is used only when the mount names both a source file and an index;
        // otherwise the kernel version is read from the tree.
        if (mount.ImageFilePath is not null && mount.ImageIndex is { } index)
        {
            try
            {
                if (FindImageIndex(host.GetImageInfo(mount.ImageFilePath), index) is { } image)
                    return OsVersionDetector.FromImageInfo(image);
            }
            catch (DismLayerException ex)
            {
                // A DISM failure here is not an error for the caller, and the lookup falls through
                // to the kernel version of the mount folder.
                Log?.Info("Image information of {0} not available ({1}); the version is read from the mount folder.", mount.ImageFilePath, ex.Message);
            }
        }

        return _discovery.DetectKernelVersion(mount.MountPath);
    }

    /// <summary>Null when the file is serviceable; otherwise the reason it was rejected.</summary>
    private string? GetImageFileRejection(string imageFilePath, out OperationOutcome outcome)
    {
        // Every rejection is NotSupported, so the out value is set once before the switch.
        outcome = OperationOutcome.NotSupported;
        return TargetKeys.GetImageFileType(imageFilePath) switch
        {
            ImageFileType.Esd => Text("Image_EsdNotSupported"),
            ImageFileType.Unknown => Text("Image_UnsupportedFile", Path.GetFileName(imageFilePath)),
            _ => null
        };
    }

    // --------------------------------------------------------------- Windows Update

    /// <summary>
    /// Reports the state of Windows Update on the running system. In Windows PE it reports Windows Update as
    /// unavailable.
    /// </summary>
    public EngineResult<WuStatus> GetWindowsUpdateStatus()
    {
        ThrowIfDisposed();
        // In Windows PE this still succeeds, with IsAvailable false, rather than rejecting, so
        // callers can always read a status.
        return Run(nameof(GetWindowsUpdateStatus), stopwatch =>
        {
            // Windows Update is not offered in Windows PE.
            if (_services.SystemEnvironment.IsWindowsPE)
                return EngineResult<WuStatus>.Succeeded(new WuStatus { IsAvailable = false,
                    UnavailableReason = Text("Wu_NotSupportedForTarget") }, stopwatch.Elapsed);

            return EngineResult<WuStatus>.Succeeded(WindowsUpdateWork.GetStatus(new WindowsUpdateHost(this)),
                stopwatch.Elapsed);
        });
    }

#if false // stays out of the build: UpdateManagerEngine_WindowsUpdate.cs holds the version built (it passes the cancellation to the search)
    /// <summary>
    /// Searches Windows Update for available updates. Refused in Windows PE.
    /// </summary>
    public EngineResult<WuSearchResult> SearchWindowsUpdates(
        WuSearchOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // A null options argument means default search settings.
        var settings = options ?? new WuSearchOptions();
        return Run(nameof(SearchWindowsUpdates), stopwatch =>
        {
            if (_services.SystemEnvironment.IsWindowsPE)
                return Reject<WuSearchResult>(nameof(SearchWindowsUpdates), stopwatch,
                    OperationOutcome.NotSupported, Text("Wu_NotSupportedForTarget"));

            cancellationToken.ThrowIfCancellationRequested();
            Log?.Info($"{nameof(SearchWindowsUpdates)}: type {settings.Type}, online {settings.Online}.");
            return EngineResult<WuSearchResult>.Succeeded(
                WindowsUpdateWork.Search(new WindowsUpdateHost(this), settings), stopwatch.Elapsed);
        });
    }
#endif

    /// <summary>
    /// Runs <see cref="SearchWindowsUpdates"/> on the engine's worker thread — see
    /// <see cref="GetImageIndexesAsync"/>.
    /// </summary>
    public Task<EngineResult<WuSearchResult>> SearchWindowsUpdatesAsync(
        WuSearchOptions? options = null,
        CancellationToken cancellationToken = default)
        => RunOnWorker(() => SearchWindowsUpdates(options, cancellationToken));

    /// <summary>
    /// Downloads updates previously found by <see cref="SearchWindowsUpdates"/>. <b>Requires elevation.</b>
    /// Refused in Windows PE. An empty id list succeeds with nothing to do.
    /// </summary>
    /// <remarks>
    /// <b>Cancellation:</b> <paramref name="cancellationToken"/> is passed to the servicing lock and to the download.
    /// </remarks>
    public EngineResult<WuDownloadResult> DownloadWindowsUpdates(
        IReadOnlyList<string> updateIds,
        WuInstallOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(updateIds);
        // The ids are validated and normalized before the disposal check, so invalid arguments
        // throw even on a disposed engine.
        var ids = NormalizeUpdateIds(updateIds, nameof(updateIds));
        ThrowIfDisposed();
        var settings = options ?? new WuInstallOptions();
        return Run(nameof(DownloadWindowsUpdates), stopwatch =>
        {
            if (_services.SystemEnvironment.IsWindowsPE)
                return Reject<WuDownloadResult>(nameof(DownloadWindowsUpdates), stopwatch,
                    OperationOutcome.NotSupported, Text("Wu_NotSupportedForTarget"));

            // An empty list succeeds before the elevation check, so an unelevated caller with
            // nothing to download gets success.
            if (ids.Count == 0)
            {
                Log?.Info($"{nameof(DownloadWindowsUpdates)}: nothing to do.");
                return EngineResult<WuDownloadResult>.Succeeded(
                    new WuDownloadResult { AllDownloaded = true }, stopwatch.Elapsed);
            }

            // Downloading needs elevation; refused before the servicing lock is taken.
            if (!_services.SystemEnvironment.IsElevated)
                return Reject<WuDownloadResult>(nameof(DownloadWindowsUpdates), stopwatch,
                    OperationOutcome.NotElevated, Text("Servicing_NotElevated"));

            Log?.Info($"{nameof(DownloadWindowsUpdates)}: {ids.Count} update(s), accept licences {settings.AcceptLicenses}, skip interactive {settings.SkipInteractiveUpdates}.");
            // A null gate means the lock was not obtained within the configured timeout. Disposing
            // the gate at the end of the block releases the lock on every path, including
            // exceptions from the download.
            using (var gate = _services.ServicingLock.TryAcquire(Options.ServicingLockTimeout, cancellationToken))
            {
                if (gate is null)
                    return Reject<WuDownloadResult>(nameof(DownloadWindowsUpdates), stopwatch,
                        OperationOutcome.Busy, Text("Servicing_Busy"));

                // The result is returned as a success even when some items failed; per-item
                // outcomes carry the failures, and only the count of successes is logged.
                var result = WindowsUpdateWork.Download(new WindowsUpdateHost(this), ids, settings, cancellationToken);
                var downloadedCount = 0;
                foreach (var item in result.Items)
                    downloadedCount += item.Outcome == ItemOutcome.Succeeded ? 1 : 0;
                Log?.Info($"{nameof(DownloadWindowsUpdates)}: {downloadedCount} of {result.Items.Count} downloaded, in {stopwatch.Elapsed}.");
                return EngineResult<WuDownloadResult>.Succeeded(result, stopwatch.Elapsed);
            }
        });
    }

    /// <summary>
    /// Runs <see cref="DownloadWindowsUpdates"/> on the engine's worker thread — see
    /// <see cref="GetImageIndexesAsync"/>.
    /// </summary>
    public Task<EngineResult<WuDownloadResult>> DownloadWindowsUpdatesAsync(
        IReadOnlyList<string> updateIds,
        WuInstallOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The list is copied on the calling thread, so changes the caller makes afterwards do not
        // reach the worker. Argument errors surface here rather than inside the returned task.
        var ids = CopyListArgument(updateIds, nameof(updateIds), EmptyUpdateIdMessage);
        return RunOnWorker(() => DownloadWindowsUpdates(ids, options, cancellationToken));
    }
}
