using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.WinRE.Dism;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.UpdateManager.Library;

public sealed partial class UpdateManagerEngine : IDisposable
{
    /// <summary>
    /// Fills in the image file and index of a mounted-image target that lacks either, so history
    /// and results name the image behind the mount. The engine's own mount registry is asked first,
    /// then DISM; if neither knows the mount, or DISM fails, the target is returned unchanged
    /// rather than failing the operation.
    /// </summary>
    private UpdateTarget ResolveMountIdentity(IDismHost host, UpdateTarget target)
    {
        // Any other kind of target, or a mount that already carries both image file and index,
        // needs no lookup and is passed through as it is.
        if (target is not MountedImageTarget mount
            || (mount.ImageFilePath != null && mount.ImageIndex != null))
        {
            return target;
        }

        // A mount the engine recorded itself wins over DISM and is the only path that sets
        // IsOwnedByEngine.
        if (_mounts.TryFind(mount.MountPath, out var owned) && owned != null)
        {
            var ownedTarget = ToOwnedMount(owned);
            return mount with
            {
                ImageFilePath = ownedTarget.ImageFilePath, ImageIndex = ownedTarget.ImageIndex,
                IsOwnedByEngine = true
            };
        }

        try
        {
            // Paths are compared with ImageMountRegistry.SamePath rather than plain equality, so
            // spelling differences between the caller's mount path and DISM's report still match.
            var info = host.GetMountedImages()
                .FirstOrDefault(info => ImageMountRegistry.SamePath(info.MountPath, mount.MountPath));
            if (info != null)
            {
                var fromDism = TargetDiscovery.ToMountTarget(info);
                // A mount found only through DISM keeps IsOwnedByEngine as the caller gave it.
                return mount with { ImageFilePath = fromDism.ImageFilePath, ImageIndex = fromDism.ImageIndex };
            }
        }
        catch (DismLayerException error)
        {
            // Only logged at Info: a missing identity leaves the target usable, so the operation
            // goes on with the mount as given.
            Logging.Internals.Log?.Info("The image of the mount {0} could not be determined: {1}", mount.MountPath,
                error.Message);
        }

        return mount;
    }

    /// <summary>
    /// The Windows version of a target that is inspected, per its kind.
    /// </summary>
    private OsVersionInfo? DetectTargetOs(IDismHost host, UpdateTarget target)
    {
        // Anything that is neither offline nor mounted falls back to the live system; DescribeLive
        // may return null, which yields a null version.
        return target switch
        {
            OfflineWindowsTarget offline => _discovery.DetectKernelVersion(offline.RootPath),
            MountedImageTarget mount => DetectMountOs(host, mount),
            _ => _discovery.DescribeLive()?.Os
        };
    }

    /// <summary>
    /// Collects the package files below the given paths (recursively, or only in the given folders
    /// when 'recursive' is false), e.g. a whole folder structure holding the update files.
    /// </summary>
    [SuppressMessage("Security", "CA1062:Validate arguments of public methods",
        Justification = "'paths' is checked of being not null.")]
    public static IReadOnlyList<string> CollectPackageFiles(IEnumerable<string> paths, bool recursive = true)
    {
        // Collects into a case-insensitive sorted set, so the same file reached through two paths
        // or two spellings of case counts once and the result is in a stable order.
        ArgumentNullException.ThrowIfNull(paths);

        var files = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            // Blank paths and paths that do not normalize are skipped silently instead of failing
            // the whole collection; an empty or all-invalid input yields an empty list.
            if (string.IsNullOrWhiteSpace(path) || !TargetKeys.TryNormalizeFolderPath(path, out var folder))
            {
                continue;
            }

            if (Directory.Exists(folder))
            {
                // A path may name a folder or a single file; a path that is neither is ignored.
                CollectFolder(files, folder, recursive);
            }
            else if (File.Exists(folder))
            {
                AddPackageFile(files, folder);
            }
        }

        return files.ToArray();
    }

#if false // stays out of the build: UpdateManagerEngine_Packages.cs holds the version built (it uses the inspector as it is)
    /// <summary>
    /// Looks at the given update files, and the packages they hold, without changing anything; install or
    /// remove them directly, or pass them to <see cref="InstallPackages(UpdateTarget, IReadOnlyList{string},
    /// InstallOptions, CancellationToken)"/>.
    /// </summary>
    [SuppressMessage("Security", "CA1062:Validate arguments of public methods",
        Justification = "'target' and 'filePaths' are checked of being not null.")]
    public EngineResult<IReadOnlyList<PackageFileInfo>> InspectPackageFiles(UpdateTarget target,
        IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default)
    {
        // The argument checks run before ThrowIfDisposed and before Run, so bad arguments always
        // surface as exceptions to the caller rather than as a failed result.
        ThrowIfImageFile(target);
        ArgumentNullException.ThrowIfNull(filePaths);
        // Duplicates are dropped case-insensitively and each entry is normalized; a blank entry
        // throws here.
        var files = NormalizePackageFiles(filePaths, nameof(filePaths));

        ThrowIfDisposed();

        return Run("InspectPackageFiles", stopwatch =>
        {
            Logging.Internals.Log?.Info(
                $"InspectPackageFiles {target.Kind} {target.Key}: {files.Count} file(s).");

            // DISM must be initialized for the inspector; the scope is disposed when the lambda
            // returns on every path.
            using var dismInitializationScope = OpenDismInitializationScope(cancellationToken);
            if (!dismInitializationScope.Success)
            {
                return FromScopeFailure<IReadOnlyList<PackageFileInfo>>(
                    "InspectPackageFiles", stopwatch, dismInitializationScope);
            }

            try
            {
                var inspected = CreatePackageFileInspector().InspectFiles(files, cancellationToken);
                return EngineResult<IReadOnlyList<PackageFileInfo>>.Succeeded(inspected, stopwatch.Elapsed, null);
            }
            catch (DismLayerException error)
            {
                return FromDismFailure<IReadOnlyList<PackageFileInfo>>(
                    "InspectPackageFiles", stopwatch, TargetIdentities.GetDismResourceType(target.Kind), error);
            }
            catch (Exception) when (IsExpectedEnvironmentalException(cancellationToken))
            {
                return Reject<IReadOnlyList<PackageFileInfo>>("InspectPackageFiles", stopwatch,
                    OperationOutcome.Cancelled, Text("Cancelled", []));
            }
        }, traceExceptions: false);
    }
#endif

    /// <summary>
    /// Asynchronously looks at update files and the packages they hold without changing the target.
    /// Event callbacks run on this worker thread.
    /// </summary>
    [SuppressMessage("Security", "CA1062:Validate arguments of public methods",
        Justification = "The arguments are validated before the operation runs on the worker.")]
    public Task<EngineResult<IReadOnlyList<PackageFileInfo>>> InspectPackageFilesAsync(UpdateTarget target,
        IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default)
    {
        ThrowIfImageFile(target);
        // The list is copied and checked on the calling thread, so later changes to the caller's
        // list do not reach the worker and bad input throws synchronously instead of inside the
        // task.
        var files = CopyListArgument(filePaths, nameof(filePaths), EmptyPackageFileMessage);

        return RunOnWorker(() =>
            InspectPackageFiles(target, files, cancellationToken));
    }

    /// <summary>
    /// Installs the given update files on the target - CAB and MSU.
    /// </summary>
    [SuppressMessage("Security", "CA1062:Validate arguments of public methods",
        Justification = "'target' and 'filePaths' are checked of being not null.")]
    public BatchResult InstallPackages(UpdateTarget target, IReadOnlyList<string> filePaths,
        InstallOptions? options = null, CancellationToken stopToken = default)
    {
        ThrowIfImageFile(target);
        ArgumentNullException.ThrowIfNull(filePaths);
        var files = NormalizePackageFiles(filePaths, nameof(filePaths));

        ThrowIfDisposed();

        // Omitted options fall back to the defaults of InstallOptions.
        var settings = options ?? new InstallOptions();

        return RunBatch("InstallPackages", OperationType.Install, target, stopwatch =>
        {
            // The target is normalized inside the batch so a failure there is handled by RunBatch
            // like any other failure of the run.
            var normalized = NormalizeTarget(target);
            Logging.Internals.Log?.Info(
                $"InstallPackages {normalized.Kind} {normalized.Key}: {files.Count} file(s), pre-check " +
                $"{settings.PreCheck}, order {settings.OrderPackages}, " +
                $"prevent pending {settings.PreventPending}, if unknown {settings.WhenApplicabilityUnknown}, " +
                $"continue on error {settings.ContinueOnError}.");

            return RunPackageBatch("InstallPackages", OperationType.Install,
                normalized, files.Count, stopwatch, stopToken, (operations, scope, resolved) =>
                operations.Install(scope, resolved, files, settings, stopToken, stopwatch));
        });
    }

    /// <summary>
    /// Asynchronously installs update files. Event callbacks run on this worker thread.
    /// </summary>
    [SuppressMessage("Security", "CA1062:Validate arguments of public methods",
        Justification = "The arguments are validated before the operation runs on the worker.")]
    public Task<BatchResult> InstallPackagesAsync(UpdateTarget target, IReadOnlyList<string> filePaths,
        InstallOptions? options = null, CancellationToken stopToken = default)
    {
        ThrowIfImageFile(target);
        var files = CopyListArgument(filePaths, nameof(filePaths), EmptyPackageFileMessage);

        return RunOnWorker(() => InstallPackages(target, files, options, stopToken));
    }

    /// <summary>
    /// Removes the given packages - by name - from the target; names are the <see cref="PackageInfo.PackageName"/>s or
    /// the names found by inspecting the target.
    /// </summary>
    [SuppressMessage("Security", "CA1062:Validate arguments of public methods",
        Justification = "'target' and 'packageNames' are checked of being not null.")]
    public BatchResult RemoveUpdates(UpdateTarget target, IReadOnlyList<string> packageNames,
        RemoveOptions? options = null, CancellationToken stopToken = default)
    {
        ThrowIfImageFile(target);
        ArgumentNullException.ThrowIfNull(packageNames);
        // Names are trimmed and de-duplicated case-insensitively, keeping the first spelling; for
        // example " KB1 " and "kb1" become the single entry "KB1".
        var names = NormalizePackageNames(packageNames, nameof(packageNames));

        ThrowIfDisposed();

        var settings = options ?? new RemoveOptions();

        return RunBatch("RemoveUpdates", OperationType.Remove, target, stopwatch =>
        {
            var normalized = NormalizeTarget(target);
            Logging.Internals.Log?.Info(
                $"RemoveUpdates {normalized.Kind} {normalized.Key}: {names.Count} package(s), " +
                $"continue on error {settings.ContinueOnError}.");

            return RunPackageBatch("RemoveUpdates", OperationType.Remove,
                normalized, names.Count, stopwatch, stopToken, (operations, scope, resolved) =>
                operations.Remove(scope, resolved, names, settings, stopToken, stopwatch));
        });
    }

    /// <summary>
    /// Asynchronously removes packages by name. Event callbacks run on this worker thread.
    /// </summary>
    [SuppressMessage("Security", "CA1062:Validate arguments of public methods",
        Justification = "The arguments are validated before the operation runs on the worker.")]
    public Task<BatchResult> RemoveUpdatesAsync(UpdateTarget target, IReadOnlyList<string> packageNames,
        RemoveOptions? options = null, CancellationToken stopToken = default)
    {
        ThrowIfImageFile(target);
        var names = CopyListArgument(packageNames, nameof(packageNames), EmptyPackageNameMessage);

        return RunOnWorker(() => RemoveUpdates(target, names, options, stopToken));
    }

    /// <summary>
    /// Shared frame of install and remove: it opens a write servicing scope, fills in the mount
    /// identity and hands both to the batch body. The scope is disposed when the body returns or
    /// throws.
    /// </summary>
    private BatchResult RunPackageBatch(string operationName, OperationType operation, UpdateTarget target,
        int itemCount, Stopwatch stopwatch, CancellationToken stopToken,
        Func<PackageOperations, ServicingScope, UpdateTarget, BatchResult> body)
    {
        // An empty list finishes as a completed batch with no items and all flags false, without
        // opening DISM or the target.
        if (itemCount == 0)
        {
            Logging.Internals.Log?.Info($"{operationName}: nothing to do.");
            return BatchResult.Completed(string.Empty, operation, target, [], false, false,
                false, false, false, stopwatch.Elapsed, null);
        }

        var scopeResult = OpenServicingScope(target, ServicingAccess.Write, stopToken);
        // A scope that reports success but holds no value is treated as a failure too, so body
        // never sees a null scope.
        if (!scopeResult.Success || scopeResult.Value is not { } scope)
        {
            ReportScopeFailure(operationName, scopeResult);

            // A generic OperationFailed text stands in when the scope gave no message, so the
            // result always carries a message.
            return BatchResult.NotStarted(operation, target, scopeResult.Outcome,
                scopeResult.ErrorMessage ?? Text("OperationFailed", []),
                stopwatch.Elapsed, scopeResult.Exception, scopeResult.ErrorCode);
        }

        using (scope)
        {
            // Resolved with the scope's own host, so the lookup sees the same DISM session the
            // batch will use.
            var resolved = ResolveMountIdentity(scope.Host, target);
            return body(new PackageOperations(new PackageBatchHost(this)), scope, resolved);
        }
    }

    private PackageFileInspector CreatePackageFileInspector()
    {
        return new PackageFileInspector(_services.PackageExpander, _services.SystemEnvironment, _dataRoot,
            _services.TrustedBaseForTests, DataDirectories.RequiresProtection(_services.ProtectDataDirectoriesForTests),
            Text);
    }

    /// <summary>
    /// A throwing host callback must not abort the operation; any exception counts as No, so the
    /// default is to not proceed.
    /// </summary>
    private bool Confirm(string message, string title)
    {
        try
        {
            return _callbacks.OnConfirmation(message, title);
        }
        catch (Exception error)
        {
            Logging.Internals.Log?.Warning(error, "The host callback {0} failed; the answer counts as No",
                nameof(IUpdateManagerCallbacks.OnConfirmation));
            return false;
        }
    }

    private IReadOnlyList<OperationHistoryEntry> ReadTargetHistory(UpdateTarget target)
    {
        try
        {
            // An ArgumentException from the history store, for example for a key it refuses, gives
            // an empty history instead of failing the caller.
            return _history.Read(target.Key).Entries;
        }
        catch (ArgumentException error)
        {
            Logging.Internals.Log?.Warning(error, "The history of target {0} could not be read", target.Key);
            return [];
        }
    }

    [SuppressMessage("Security", "CA1062:Validate arguments of public methods",
        Justification = "The file list and its entries are checked against null - the callers pass " +
                        "the argument values, which are null when the argument is omitted.")]
    private static IReadOnlyList<string> NormalizePackageFiles(IReadOnlyList<string> filePaths,
        string parameterName)
    {
        var result = new List<string>(filePaths.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in filePaths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException(EmptyPackageFileMessage, parameterName);
            }

            // A path that does not normalize is kept trimmed as given, so the later inspection or
            // install reports it instead of it vanishing here.
            var normalized = TargetKeys.TryNormalizeFilePath(path, out var value) ? value : path.Trim();
            if (seen.Add(normalized))
            {
                result.Add(normalized);
            }
        }

        return result;
    }

    [SuppressMessage("Security", "CA1062:Validate arguments of public methods",
        Justification = "The value list is checked against null at the top of the method.")]
    private static string[] CopyListArgument(IReadOnlyList<string> values, string parameterName,
        string emptyEntryMessage)
    {
        // Unlike NormalizePackageFiles, nothing is de-duplicated or normalized here; that happens
        // again when the synchronous method runs on the worker.
        ArgumentNullException.ThrowIfNull(values, parameterName);
        var copy = values.ToArray();
        foreach (var value in copy)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException(emptyEntryMessage, parameterName);
            }
        }

        return copy;
    }

    [SuppressMessage("Security", "CA1062:Validate arguments of public methods",
        Justification = "The name list and its entries are checked against null - the callers pass " +
                        "the argument values, which are null when the argument is omitted.")]
    private static IReadOnlyList<string> NormalizePackageNames(IReadOnlyList<string> packageNames,
        string parameterName)
    {
        var result = new List<string>(packageNames.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in packageNames)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException(EmptyPackageNameMessage, parameterName);
            }

            var value = name.Trim();
            if (seen.Add(value))
            {
                result.Add(value);
            }
        }

        return result;
    }

    private static void CollectFolder(SortedSet<string> files, string folder, bool recursive)
    {
        // AttributesToSkip None lists hidden and system files too, which the default options would
        // skip; inaccessible entries are passed over.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.None
        };

        // An explicit stack instead of recursion keeps deep folder trees from exhausting the call
        // stack.
        var folders = new Stack<string>();
        folders.Push(folder);
        while (folders.Count > 0)
        {
            var current = folders.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(current, "*", options))
                {
                    AddPackageFile(files, file);
                }

                // In non-recursive mode only the files of the given folder count.
                if (!recursive)
                {
                    continue;
                }

                foreach (var subfolder in new DirectoryInfo(current).EnumerateDirectories("*", options))
                {
                    // Junctions and symbolic links are not followed, which keeps a link cycle from
                    // making the walk endless and keeps the walk inside the given structure.
                    if ((subfolder.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        folders.Push(subfolder.FullName);
                    }
                }
            }
            catch (Exception error)
                when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // A folder that cannot be read is skipped; the rest of the structure still counts.
                Logging.Internals.Log?.Warning(error,
                    "Package files below '{0}' could not be listed completely", current);
            }
        }
    }

    private static void AddPackageFile(SortedSet<string> files, string file)
    {
        var extension = Path.GetExtension(file);
        // Only .cab and .msu files count, matched case-insensitively; the WSUS scan file is also a
        // .cab but not an update package, so it is left out.
        if ((extension.Equals(".cab", StringComparison.OrdinalIgnoreCase)
             || extension.Equals(".msu", StringComparison.OrdinalIgnoreCase))
            && !Path.GetFileName(file).Equals(WsusScanFileName, StringComparison.OrdinalIgnoreCase))
        {
            files.Add(file);
        }
    }

#if false // stays out of the build: UpdateManagerEngine_Targets.cs holds the version built (it uses FindLocalTargets and DiscoverMounts)
    /// <summary>
    /// Lists the candidate targets: the live system, offline Windows installations and mounted images.
    /// </summary>
    public EngineResult<IReadOnlyList<TargetInfo>> DiscoverTargets(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        return Run("DiscoverTargets", stopwatch =>
        {
            using var dismInitializationScope = OpenDismInitializationScope(cancellationToken);
            if (!dismInitializationScope.Success)
            {
                return FromScopeFailure<IReadOnlyList<TargetInfo>>("DiscoverTargets", stopwatch,
                    dismInitializationScope);
            }

            try
            {
                var targets = new List<TargetInfo>();
                // The live system is the first entry when it can be described; the call may return
                // null, and then it is left out.
                TargetInfo? live = _discovery.DescribeLive();
                if (live != null)
                {
                    targets.Add(live);
                }

                // Failures while searching for offline installations only cut that list short; the
                // live system and the mounted images are still returned.
                try
                {
                    foreach (OfflineWindowsTarget found in _discovery.FindOfflineInstallations(
                                 cancellationToken: cancellationToken))
                    {
                        OsVersionInfo? os = _discovery.DetectKernelVersion(found.RootPath, cancellationToken);
                        // Offline installations take over the live system's capabilities.
                        targets.Add(new TargetInfo(found, found.RootPath, os,
                            live != null ? live.Capabilities : default, null, null));
                    }
                }
                catch (Exception error)
                    when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    Logging.Internals.Log?.Warning(error,
                        "The offline installations could not be searched for completely");
                }
                catch (DismLayerException error)
                {
                    Logging.Internals.Log?.Warning(error,
                        "The offline installations could not be searched for completely");
                }

                DismMountedImageInfo[] mounted;
                try
                {
                    mounted = dismInitializationScope.Host.GetMountedImages();
                }
                catch (DismLayerException error)
                {
                    // Without DISM the other candidates are still discoverable.
                    Logging.Internals.Log?.Warning(error, "The mounted offline images could not be read");
                    mounted = [];
                }

                // The registry is brought in line with DISM's current mounts before they are
                // registered, so mounts that DISM no longer reports are reconciled first.
                SyncRegistryToDism(mounted);
                foreach (DismMountedImageInfo image in mounted)
                {
                    // Every mount DISM reports is registered as Discovered, and the registered
                    // TargetInfo is what the caller gets.
                    TargetInfo registered = Register(TargetDiscovery.ToMountTarget(image),
                        MountPersistenceSource.Discovered, image, null);
                    targets.Add(registered);
                }

                var result = targets.ToArray();
                Logging.Internals.Log?.Info($"DiscoverTargets: {result.Length} candidate target(s).");
                return EngineResult<IReadOnlyList<TargetInfo>>.Succeeded(result, stopwatch.Elapsed,
                    null, CanDiscard(result));
            }
            catch (DismLayerException error)
            {
                return FromDismFailure<IReadOnlyList<TargetInfo>>(
                    "DiscoverTargets", stopwatch, DismResourceType.Installation, error);
            }
            catch (Exception) when (IsExpectedEnvironmentalException(cancellationToken))
            {
                return Reject<IReadOnlyList<TargetInfo>>("DiscoverTargets", stopwatch,
                    OperationOutcome.Cancelled, Text("Cancelled", []));
            }
        }, traceExceptions: false);
    }
#endif

    /// <summary>
    /// Asynchronously discovers offline targets and mounted images without blocking the caller.
    /// </summary>
    public Task<EngineResult<IReadOnlyList<TargetInfo>>> DiscoverTargetsAsync(
        CancellationToken cancellationToken = default) =>
        RunOnWorker(() => DiscoverTargets(cancellationToken));

    /// <summary>
    /// Returns the published offline target, if any.
    /// </summary>
    public OfflineWindowsTarget? GetPublishedTarget()
    {
        ThrowIfDisposed();
        return _discovery.FindPublishedTarget();
    }

    /// <summary>
    /// Inspects a target according to its kind.
    /// </summary>
    [SuppressMessage("Security", "CA1062:Validate arguments of public methods", Justification =
        "The argument 'target' is checked against null.")]
    public EngineResult<TargetInfo> InspectTarget(UpdateTarget target,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ThrowIfDisposed();

        return Run("InspectTarget", stopwatch =>
        {
            UpdateTarget resolved = NormalizeTarget(target);
            Logging.Internals.Log?.Info($"InspectTarget {resolved.Kind} {resolved.Key} ({resolved.DisplayPath}).");

            return resolved switch
            {
                OfflineWindowsTarget offline => InspectOfflineWindows(offline, stopwatch),
                MountedImageTarget mount => InspectMount(mount, stopwatch, cancellationToken),
                ImageFileTarget file => InspectImageFile(file, stopwatch, cancellationToken),
                _ => InspectLive(stopwatch)
            };
        }, traceExceptions: false);
    }

    /// <summary>
    /// Asynchronously inspects a target without blocking the caller.
    /// </summary>
    [SuppressMessage("Security", "CA1062:Validate arguments of public methods",
        Justification = "The argument is validated before the operation runs.")]
    public Task<EngineResult<TargetInfo>> InspectTargetAsync(UpdateTarget target,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);

        return RunOnWorker(() => InspectTarget(target, cancellationToken));
    }

    /// <summary>
    /// Lists the indexes of a .wim or .esd image file, read via DISM; the file itself is not mounted.
    /// </summary>
    public EngineResult<IReadOnlyList<ImageIndexInfo>> GetImageIndexes(string imageFilePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imageFilePath);

        ThrowIfDisposed();

        return Run("GetImageIndexes", stopwatch =>
        {
            // A path that does not normalize is reported as an unavailable target, not as an
            // argument error.
            if (!TargetKeys.TryNormalizeFilePath(imageFilePath, out var trusted))
            {
                return Reject<IReadOnlyList<ImageIndexInfo>>("GetImageIndexes", stopwatch,
                    OperationOutcome.TargetUnavailable, Text("Target_Unavailable", []));
            }

            // The file is checked before DISM opens, so a rejected file never reaches
            // GetImageInfo.
            var imageRejection = GetImageFileRejection(trusted, out var rejectionOutcome);
            if (imageRejection != null)
            {
                return Reject<IReadOnlyList<ImageIndexInfo>>("GetImageIndexes", stopwatch,
                    rejectionOutcome, imageRejection);
            }

            var scopeResult = OpenHostScope(cancellationToken);
            if (!scopeResult.Success || scopeResult.Value is not { } scope)
            {
                return FromScopeFailure<IReadOnlyList<ImageIndexInfo>>(
                    "GetImageIndexes", stopwatch, scopeResult);
            }

            using (scope)
            {
                // Checked once after the scope opens; GetImageInfo itself gets no token.
                cancellationToken.ThrowIfCancellationRequested();

                IReadOnlyList<DismImageInfo> infos;
                try
                {
                    infos = scope.Host.GetImageInfo(trusted);
                }
                catch (DismLayerException) when (!_services.SystemEnvironment.FileExists(trusted))
                {
                    return Reject<IReadOnlyList<ImageIndexInfo>>("GetImageIndexes", stopwatch,
                        OperationOutcome.TargetUnavailable, Text("Target_Unavailable", []));
                }

                // Sorted by index so callers get a stable order whatever order DISM returns.
                var result = infos.Select(ToImageIndexInfo).OrderBy(info => info.Index).ToArray();
                Logging.Internals.Log?.Info($"GetImageIndexes: {result.Length} image(s) in {trusted}.");
                return EngineResult<IReadOnlyList<ImageIndexInfo>>.Succeeded(result, stopwatch.Elapsed);
            }
        }, traceExceptions: false);
    }
}
