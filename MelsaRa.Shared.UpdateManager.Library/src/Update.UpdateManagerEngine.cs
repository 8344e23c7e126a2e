/*
 * Unmounts, commits and inspects Windows images and installed packages through DISM on behalf of
 * the engine. Every operation first normalizes its target, opens a disposable scope (a bare host
 * scope for unmounting, a servicing session otherwise), calls DISM, and turns failures into an
 * EngineResult instead of throwing. The mount registry in _mounts is shared state: releasing
 * removes an entry and committing clears its modified flag. Package listings can reuse details
 * kept in DetailCache, which both listing methods save after use. Step and progress events report
 * each single-item operation.
 */
#region Unbenutzte using-Direktiven entfernen

using System.Diagnostics;
using System.Security.Cryptography;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.WinRE.Dism;

#endregion


namespace MelsaRa.Shared.UpdateManager.Library;

public sealed partial class UpdateManagerEngine : IDisposable
{
	#region Image; 5.4 Commit und Discard

	/// <summary>
	/// Unmounts an image; <paramref name="commitChanges"/> decides between committing (keeping the changes) and discarding them.
	/// Both are a plain <c>DismUnmountImage</c>.
	/// </summary>
	/// <remarks>
	/// <para>
	/// A mount the engine has no record of is refused with <see cref="OperationOutcome.NotSupported"/>; a mount
	/// held by another running process is refused with <see cref="OperationOutcome.Busy"/>.
	/// </para>
	/// <para>
	/// Discarding a VHD image returns a note that the changes may not revert.
	/// </para>
	/// </remarks>
	private EngineResult ReleaseImageCore(MountedImageTarget target, bool commitChanges, Stopwatch stopwatch)
	{
		// NormalizeTarget returns the base UpdateTarget, so the result is cast back to keep the
		// mount-specific fields.
		target = (MountedImageTarget)NormalizeTarget(target);
		Internals.Log?.Info($"ReleaseImage {target.MountPath} ({(commitChanges ? "commit" : "discard")}).");

		if (!_services.SystemEnvironment.IsElevated)
		{
			return Reject(operation: "ReleaseImage", stopwatch, OperationOutcome.NotElevated, Text("Servicing_NotElevated"));
		}

		// Checked before any DISM scope is opened, so a path the engine never mounted is refused
		// cheaply; the lookup is repeated once the scope is held.
		if (!_mounts.Contains(target.MountPath))
		{
			return Reject(operation: "ReleaseImage", stopwatch, OperationOutcome.NotSupported, Text("Image_NotOwned"));
		}

		// A host scope is enough here because unmounting addresses the mount path, not a servicing
		// session on the image.
		var scopeResult = OpenHostScope(CancellationToken.None);

		if (!scopeResult.Success || scopeResult.Value is null)
		{
			return FromScopeFailure(operation: "ReleaseImage", stopwatch, scopeResult);
		}

		using var scope = scopeResult.Value;
		var host = scope.Host;

		if (!_mounts.TryFind(target.MountPath, out var record) || record is null)
		{
			// Released in between, or never owned.
			return Reject(operation: "ReleaseImage", stopwatch, OperationOutcome.NotSupported, Text("Image_NotOwned"));
		}

		// A registry record can belong to another process; unmounting it while that process still
		// runs would pull the image out from under it.
		if (IsHeldByOtherLiveProcess(host, record))
		{
			Internals.Log?.Warning("ReleaseImage: {0} is the mount of the running process {1}; it is not released.",
				record.MountPath, record.ProcessId);

			return Reject(operation: "ReleaseImage", stopwatch, OperationOutcome.Busy, Text("Servicing_Busy"));
		}

		var mounted = ToOwnedMount(record);
		var operationType = commitChanges ? OperationType.ImageCommit : OperationType.DiscardChanges;

		RaiseStepChanged(current: 1, total: 1, Text("Step_Unmounting", GetImageDisplayName(mounted)));

		var progress = CreateBatchProgress(total: 1);

		progress.BeginItem(index: 0);

		// The result of TryRemount is ignored: the unmount below is attempted whether or not the
		// remount worked, and its own failure path handles the rest.
		if (target.State == MountState.NeedsRemount)
		{
			TryRemount(host, record.MountPath);
		}

		try
		{
			host.UnmountImage(record.MountPath, commitChanges, progress);
		}
		catch (DismLayerException exception)
		{
			var errorCode = DismErrors.TryGetErrorCode(exception);

			Internals.Log?.Error(exception, "Unmounting {0} failed: {1}",
				record.MountPath, DismHostScope.SafeLastError(host));

			// A failed commit always ends here as a failure. A failed discard first tries cleanup;
			// if that succeeds, execution falls through to the success path below, so the registry
			// entry is removed and history records Succeeded.
			if (commitChanges || !TryCleanupAfterFailedDiscard(host, record.MountPath))
			{
				RecordHistory(mounted, CreateImageEntry(mounted, operationType, ItemOutcome.Failed, errorCode, textKey: "Image_UnmountFailed", [record.MountPath], exception.Message));

				return Fail(operation: "ReleaseImage", stopwatch, "Image_UnmountFailed", [record.MountPath], exception, errorCode);
			}
		}

		// Failing to drop the registry entry only logs a warning; the image is already unmounted,
		// so the operation still reports success.
		if (!_mounts.Remove(record.MountPath))
		{
			Internals.Log?.Warning("The registry entry of {0} could not be removed.", record.MountPath);
		}

		_mounts.TryDeleteMountDirectory(record.MountPath);

		RecordHistory(mounted, CreateImageEntry(mounted, operationType, ItemOutcome.Succeeded));

		progress.Complete();

		var fileType = TargetKeys.GetImageFileType(record.ImageFilePath);

		// The note appears only on a discard of a VHD or VHDX file. For example, discarding a
		// .vhdx returns the note, while committing it or discarding a WIM returns null.
		var note = !commitChanges && fileType is ImageFileType.Vhd or ImageFileType.Vhdx
			? Text("Image_VhdDiscardMayNotRevert")
			: null;

		Internals.Log?.Info($"ReleaseImage: {record.MountPath} unmounted ({(commitChanges ? "committed" : "discarded")}) in {stopwatch.Elapsed}.");

		return EngineResult.Succeeded(stopwatch.Elapsed, note: note);
	}

	/// <summary>
	/// Commits the uncommitted changes of a mounted image without unmounting it (<c>DismCommitImage</c>).
	/// </summary>
	private EngineResult CommitImageCore(MountedImageTarget target, Stopwatch stopwatch)
	{
		target = (MountedImageTarget)NormalizeTarget(target);
		Internals.Log?.Info($"CommitImage {target.Key} ({target.MountPath}).");

		// Committing also works on mounts the engine did not create; only owned mounts get
		// registry data merged and the modified flag cleared.
		var ownsMount = false;

		if (_mounts.TryFind(target.MountPath, out var record) && record is not null)
		{
			ownsMount = true;
			// Caller-supplied file path and index win; the registry record only fills values the
			// caller left null.
			target = target with { ImageFilePath = target.ImageFilePath ?? ToOwnedMount(record).ImageFilePath, ImageIndex = target.ImageIndex ?? ToOwnedMount(record).ImageIndex, IsOwnedByEngine = true };
		}

		// Write access is requested because committing writes the mount's changes back into the
		// image file.
		var scopeResult = OpenServicingScope(target, ServicingAccess.Write, CancellationToken.None);

		if (!scopeResult.Success || scopeResult.Value is null)
		{
			return FromScopeFailure(operation: "CommitImage", stopwatch, scopeResult);
		}

		using var scope = scopeResult.Value;

		RaiseStepChanged(current: 1, total: 1, Text("Step_Committing", GetImageDisplayName(target)));

		var progress = CreateBatchProgress(total: 1);

		progress.BeginItem(index: 0);

		try
		{
			scope.Session.CommitImage(append: false, progress);
		}
		catch (DismLayerException exception)
		{
			var errorCode = DismErrors.TryGetErrorCode(exception);
			// The DISM error code chooses the text key and arguments, which are shared by the
			// history entry and the returned failure.
			var (textKey, textArgs) = GetDismFailureText(errorCode);

			Internals.Log?.Error(exception, "Committing {0} failed: {1}", target.MountPath, DismHostScope.SafeLastError(scope.Host));

			RecordHistory(target, CreateImageEntry(target, OperationType.ImageCommit, ItemOutcome.Failed, errorCode, textKey, textArgs, exception.Message));

			return Fail(operation: "CommitImage", stopwatch, textKey, textArgs.ToArray<object>(), exception, errorCode);
		}

		// The flag is cleared only after a successful commit, so a failed commit leaves the mount
		// marked as still holding uncommitted changes.
		if (ownsMount && !_mounts.SetModified(target.MountPath, false))
		{
			Internals.Log?.Warning("The uncommitted-changes flag of {0} could not be cleared.", target.MountPath);
		}

		RecordHistory(target, CreateImageEntry(target, OperationType.ImageCommit, ItemOutcome.Succeeded));

		progress.Complete();

		Internals.Log?.Info($"CommitImage: {target.MountPath} committed in {stopwatch.Elapsed}.");

		return EngineResult.Succeeded(stopwatch.Elapsed);
	}

	#endregion

	#region 7.2 Installed updates (GetInstalledUpdates)

	/// <summary>
	/// Lists the packages of the target, each marked with the package that supersedes it and, unless disabled,
	/// with its package details read.
	/// </summary>
	/// <remarks>
	/// Supersedence is evaluated over all read packages, also those that are not listed by default.
	/// </remarks>
	public EngineResult<InstalledUpdateList> GetInstalledUpdates(UpdateTarget target, InstalledUpdateQuery? options = null, CancellationToken cancellationToken = default)
	{
		var stopwatch = Stopwatch.StartNew();

		target = NormalizeTarget(target);
		options ??= new InstalledUpdateQuery();

		Internals.Log?.Info($"GetInstalledUpdates {target.Kind} {target.Key}: all packages {options.IncludeAllPackages}, details {options.LoadDetails}, refresh {options.RefreshDetails}.");

		var scopeResult = OpenServicingScope(target, ServicingAccess.Read, cancellationToken);

		if (!scopeResult.Success || scopeResult.Value is null)
		{
			return FromScopeFailure<InstalledUpdateList>(operation: "GetInstalledUpdates", stopwatch, scopeResult);
		}

		using var scope = scopeResult.Value;

		var resolvedTarget = ResolveMountIdentity(scope.Host, target);
		var detectedOs = DetectTargetOs(scope.Host, resolvedTarget);

		cancellationToken.ThrowIfCancellationRequested();

		// Packages with a null or blank name are dropped here, and mapped is built from this same
		// array. The two arrays therefore stay index-aligned, which the loop below relies on when
		// it pairs packages[index] with mapped[index].
		var packages = scope.Session.GetPackages()
			.Where(package => package is not null && !string.IsNullOrWhiteSpace(package.PackageName))
			.ToArray();

		var nowUtc = _services.Time.GetUtcNow();

		var mapped = packages
			.Select(package => PackageMapper.FromPackage(package))
			.ToArray();

		// Supersedence is resolved over every mapped package before the listing filter runs, so a
		// hidden package can still be named as a successor. Only packages that have a successor
		// enter the case-insensitive lookup.
		var supersededBy = SupersedenceResolver.Resolve(mapped)
			.Where(update => update.SupersededBy is not null)
			.ToDictionary(update => update.PackageName, update => update.SupersededBy!, StringComparer.OrdinalIgnoreCase);

		var detailCache = DetailCache;

		var entries = new List<ListedPackage>();

		for (var index = 0; index < packages.Length; index++)
		{
			var update = mapped[index];
			var isListedByDefault = PackageClassifier.IsListedByDefault(update.Kind, update.State);

			if (options.IncludeAllPackages || isListedByDefault)
			{
				// When the cache holds details and no refresh is requested, the package is mapped
				// again with those details attached, which can make a later DISM read unnecessary.
				if (detailCache is not null && !options.RefreshDetails && detailCache.TryGet(update.PackageName, out var cachedDetails))
				{
					update = PackageMapper.FromPackage(packages[index], details: cachedDetails);
				}

				entries.Add(new ListedPackage(packages[index], update));
			}
		}

		// The newest installations come first; packages without an install time sort last through
		// MinValue, and ties are ordered by name.
		entries = [.. entries
			.OrderByDescending(entry => entry.Update.InstalledUtc ?? DateTimeOffset.MinValue)
			.ThenBy(entry => entry.Update.PackageName, StringComparer.OrdinalIgnoreCase)];

		if (options.LoadDetails)
		{
			ReadMissingDetails(scope, entries, detailCache, cancellationToken);
		}

		// The cache is saved even when LoadDetails is false, so any entries changed earlier in
		// this run are persisted.
		detailCache?.Save();

		// The successor is applied last so that entries remapped from cached details keep their
		// SupersededBy value.
		var updates = entries
			.Select(entry => supersededBy.TryGetValue(entry.Update.PackageName, out var successor) ? entry.Update with { SupersededBy = successor } : entry.Update)
			.ToArray();

		// TotalPackageCount and RestartPending cover all packages that were read, not only the
		// listed ones.
		var list = new InstalledUpdateList
		{
			Target = resolvedTarget,
			Os = OsVersionDetector.Refine(detectedOs, mapped),
			Updates = updates,
			TotalPackageCount = packages.Length,
			DetailsComplete = updates.All(update => update.HasDetails),
			RestartPending = mapped.Any(update => update.IsPending),
			RetrievedUtc = nowUtc,
		};

		Internals.Log?.Info($"GetInstalledUpdates {resolvedTarget.Key}: {updates.Length} of {packages.Length} package(s), details {(list.DetailsComplete ? "complete" : "incomplete")}, restart pending {list.RestartPending}, in {stopwatch.Elapsed}.");

		return EngineResult<InstalledUpdateList>.Succeeded(list, stopwatch.Elapsed);
	}

	/// <summary>
	/// Reads the details of a single package from the target (<c>DismGetPackageInfoEx</c>), also for
	/// packages that <see cref="GetInstalledUpdates"/> leaves out by default.
	/// </summary>
	public EngineResult<InstalledUpdate> GetUpdateDetails(UpdateTarget target, string name, CancellationToken cancellationToken = default)
	{
		var stopwatch = Stopwatch.StartNew();

		target = NormalizeTarget(target);
		Internals.Log?.Info($"GetUpdateDetails {target.Kind} {target.Key}: {name}.");

		var scopeResult = OpenServicingScope(target, ServicingAccess.Read, cancellationToken);

		if (!scopeResult.Success || scopeResult.Value is null)
		{
			return FromScopeFailure<InstalledUpdate>(operation: "GetUpdateDetails", stopwatch, scopeResult);
		}

		using var scope = scopeResult.Value;

		cancellationToken.ThrowIfCancellationRequested();

		// The name is passed to DISM as given; unlike GetInstalledUpdates, no listing filter
		// applies here.
		var info = scope.Session.GetPackageInfoByName(name, extendedInfo: true);

		// Interlocked.Exchange lets only the first call that sees missing extended info write the
		// warning, even when calls run in parallel; later calls get 1 back and skip it.
		if (!info.HasExtendedInfo && Interlocked.Exchange(ref _extendedInfoFallbackLogged, 1) == 0)
		{
			// Logged once per engine.
			Internals.Log?.Warning("DismGetPackageInfoEx is not available; package details are read without the capability id.");
		}

		var update = PackageMapper.FromPackageInfo(info);

		var detailCache = DetailCache;

		if (detailCache is not null)
		{
			// A fresh read always overwrites the cached details, so this method also refreshes the
			// cache used by GetInstalledUpdates.
			detailCache.Set(update.PackageName, PackageMapper.ToDetails(info));
			detailCache.Save();
		}

		// Finding the successor needs the full package list, so that list is read only for
		// packages marked as superseded. If the resolver has no match, SupersededBy stays null.
		if (update.IsSuperseded)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var listed = scope.Session.GetPackages()
				.Where(package => package is not null && !string.IsNullOrWhiteSpace(package.PackageName))
				.Select(package => PackageMapper.FromPackage(package))
				.ToArray();

			var successor = SupersedenceResolver.Resolve(listed)
				.FirstOrDefault(candidate => string.Equals(candidate.PackageName, update.PackageName, StringComparison.OrdinalIgnoreCase));

			update = update with { SupersededBy = successor?.SupersededBy };
		}

		Internals.Log?.Info($"GetUpdateDetails {name}: {update.State}, {update.Kind}{(update.KbArticleId is null ? string.Empty : string.Concat(", ", update.KbArticleId))}, in {stopwatch.Elapsed}.");

		return EngineResult<InstalledUpdate>.Succeeded(update, stopwatch.Elapsed);
	}

	#endregion
}
