using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.Shared.UpdateManager.Library.Discovery;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.WinRE.Dism;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.UpdateManager.Library;

public sealed partial class UpdateManagerEngine
{
#if false // stays out of the build: Update.UpdateManagerEngine.cs holds the version built (this one needs the bulk enumeration types)
    /// <summary>Lists the updates installed in a servicing target.</summary>
    public EngineResult<InstalledUpdateList> GetInstalledUpdates(
        UpdateTarget target,
        InstalledUpdateQuery? query = null,
        CancellationToken cancellationToken = default)
    {
        // Image files are rejected before the disposed check, so a wrong target type is reported
        // even on a disposed engine.
        ThrowIfImageFile(target, nameof(target));

        ThrowIfDisposed();
        var options = query ?? new InstalledUpdateQuery();
        return Run(nameof(GetInstalledUpdates), stopwatch =>
        {
            var packages = new List<ListedPackage>();
            // The callback always returns true, so bulk enumeration is never stopped from here.
            bool Listed(PackageInfo package, PackageDetails? details, string? clientOverride)
            {
                packages.Add(new ListedPackage(package,
                    PackageMapper.FromPackage(package, details, clientOverride)));
                return true;
            }

            void ApplyServiceStacks(IDismHost host)
            {
                var serviceStacks = EnumerateServiceStacks(host, options.IncludeServiceStackArtifacts);
                var resolved = ListedPackage.Wrap(InstalledUpdateResolver.ApplyServiceStacks(
                    ListedPackage.ToSeeds(packages), serviceStacks)).ToList();
                packages.Clear();
                packages.AddRange(resolved);
            }

            return Target_ReadServicing(target, stopwatch, cancellationToken, scope =>
            {
                // NoDetailLimit means no cap; for example a limit of 200 with 350 packages skips
                // the eager detail pass.
                var limit = options.MaximumPackagesWithDetails == InstalledUpdateQuery.NoDetailLimit
                    ? int.MaxValue
                    : options.MaximumPackagesWithDetails;

                string ListOverride(string packagePath) =>
                    InstalledUpdateResolver.ClassifyInstallClient(packagePath, ServicingStackInventory.DefaultLimits);
                // When bulk enumeration succeeds it already supplied the details, so the cache and
                // the limit below do not apply.
                if (Options.UseBulkPackageEnumeration && scope.Session.EnumeratePackages(
                        Listed, clientOverrideSelector: ListOverride,
                        progress: CreateBatchProgress(null, announceFinalization: false),
                        cancellationToken: cancellationToken))
                {
                    // Step 0 of 1 announces the listing before the service stacks are resolved.
                    RaiseStepChanged(0, 1, Text("Step_Listing", System.Array.Empty<object>()));
                    ApplyServiceStacks(scope.Host);
                    return EngineResult<InstalledUpdateList>.Succeeded(
                        new InstalledUpdateList(packages.Select(item => item.Update).ToList()),
                        stopwatch.Elapsed);
                }

                // If bulk enumeration was skipped or failed, details are read per package. The list
                // is rebuilt from the fetched packages, so the detail pass works on those.
                var packageInfos = scope.Session.GetPackages(useCache: true);
                packages.Clear();
                foreach (var packageInfo in packageInfos)
                {
                    Listed(packageInfo, null, null);
                }
                if (packageInfos.Count <= limit)
                {
                    ReadMissingDetails(scope, packages, DetailCache, cancellationToken);
                }
                else
                {
                    for (var index = 0; index < packages.Count; index++)
                    {
                        // Over the limit, only the paths are filled in; details stay missing until
                        // GetUpdateDetails is called for a package.
                        packages[index] = packages[index] with
                        {
                            Update = InstalledUpdateResolver.ApplyPaths(packages[index].Update)
                        };
                    }
                    Logging.Internals.Log?.Info(
                        $"GetInstalledUpdates: {packageInfos.Count} packages exceed the detail limit {limit}; details are read lazily.");
                }

                // Service stacks are applied last, after details, so the resolver sees the final
                // package list.
                ApplyServiceStacks(scope.Host);
                return EngineResult<InstalledUpdateList>.Succeeded(
                    new InstalledUpdateList(packages.Select(item => item.Update).ToList()),
                    stopwatch.Elapsed);
            });
        }, false);
    }

#endif

    /// <summary>Lists the installed updates in the background.</summary>
    public Task<EngineResult<InstalledUpdateList>> GetInstalledUpdatesAsync(
        UpdateTarget target,
        InstalledUpdateQuery? query = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfImageFile(target, nameof(target));
        return RunOnWorker(() => GetInstalledUpdates(target, query, cancellationToken));
    }

#if false // stays out of the build: Update.UpdateManagerEngine.cs holds the version built (this one needs the bulk enumeration types)
    /// <summary>Reads the details of one installed package in the target by its name.</summary>
    public EngineResult<InstalledUpdate> GetUpdateDetails(
        UpdateTarget target,
        string packageName,
        CancellationToken cancellationToken = default)
    {
        ThrowIfImageFile(target, nameof(target));
        ArgumentException.ThrowIfNullOrWhiteSpace(packageName);
        ThrowIfDisposed();
        // The name is trimmed once here, so lookup, messages and the result all use the trimmed
        // form.
        var name = packageName.Trim();
        return Run(nameof(GetUpdateDetails), stopwatch => Target_ReadServicing(
            target, stopwatch, cancellationToken, scope =>
            {
                PackageDetails? details = null;
                string? installClient = null;
                var read = scope.Session.TryGetPackageInfoByName(
                    name, clientOverride: ListPackageClientOverride, out var packageInfo);
                if (read.NotFound)
                {
                    return Fail<InstalledUpdate>(nameof(GetUpdateDetails), stopwatch, "NotFound", [name], read.Exception);
                }

                // A failed read that is not fatal still succeeds, with the details left null and
                // only the service stack looked up.
                if (!read.Success || packageInfo is null)
                {
                    if (IsFatalRead(read))
                    {
                        return FromFailedRead(nameof(GetUpdateDetails), stopwatch, read);
                    }

                    Logging.Internals.Log?.Warning(read.Exception,
                        "The details of {0} could not be read: {1}", name, read.UserMessage);
                }
                else
                {
                    details = PackageMapper.ToDetails(packageInfo);
                    installClient = string.IsNullOrWhiteSpace(packageInfo.InstallClient)
                        ? null : packageInfo.InstallClient;
                }

                string? stackName = null;
                // The package name is passed to narrow the stack enumeration; artifacts are
                // excluded.
                var stackDetails = EnumerateServiceStacks(scope.Host, false, name);
                foreach (var stackRecord in stackDetails)
                {
                    if (stackRecord.PackageNeutralNames.Contains(name))
                    {
                        stackName = stackRecord.ServicingPackageName;
                        break;
                    }
                }

                // The result is built from the trimmed request name, not the name DISM returned.
                var package = new PackageInfo { PackageName = name };
                return EngineResult<InstalledUpdate>.Succeeded(
                    PackageMapper.FromPackage(package, details, installClient, stackName), stopwatch.Elapsed);
            }), false);
    }

#endif

    /// <summary>Reads the package details in the background.</summary>
    public Task<EngineResult<InstalledUpdate>> GetUpdateDetailsAsync(
        UpdateTarget target,
        string packageName,
        CancellationToken cancellationToken = default)
    {
        ThrowIfImageFile(target, nameof(target));
        ArgumentException.ThrowIfNullOrWhiteSpace(packageName);
        return RunOnWorker(() => GetUpdateDetails(target, packageName, cancellationToken));
    }

    private PackageDetailCache? DetailCache => Options.UsePackageDetailCache
        ? LazyInitializer.EnsureInitialized(ref _detailCache, () => new PackageDetailCache(
            _dataRoot, _services.Time, _services.TrustedBaseForTests,
            _services.ProtectDataDirectoriesForTests, 5000))
        : null;

    private void ReadMissingDetails(
        ServicingScope scope,
        List<ListedPackage> listed,
        PackageDetailCache? cache,
        CancellationToken cancellationToken)
    {
        // Indices are collected first so that replacing entries in the loop does not disturb the
        // list of work.
        var missing = Enumerable.Range(0, listed.Count)
            .Where(index => !listed[index].Update.HasDetails)
            .ToArray();
        if (missing.Length == 0)
        {
            return;
        }

        var batch = CreateBatchProgress(missing.Length);
        var stepDescription = Text("Step_ReadingDetails");
        var determined = 0;
        for (var step = 0; step < missing.Length; step++)
        {
            // Cancellation ends the pass quietly with partial details instead of throwing; the
            // batch is left uncompleted.
            if (cancellationToken.IsCancellationRequested)
            {
                Logging.Internals.Log?.Info(
                    $"GetInstalledUpdates: detail pass cancelled after {determined} of {missing.Length} package(s).");
                return;
            }

            var index = missing[step];
            var packageName = listed[index].Package.PackageName;
            batch.BeginItem(step);
            RaiseItemStarted(packageName);
            RaiseStepChanged(step + 1, missing.Length, stepDescription);
            try
            {
                // The false argument is passed as is; the result is written to the cache after
                // mapping.
                var packageInfo = scope.Session.GetPackageInfoByName(packageName, false);
                var details = PackageMapper.ToDetails(packageInfo);
                cache?.Set(packageName, details);
                listed[index] = listed[index] with
                {
                    Update = PackageMapper.FromPackage(
                        listed[index].Package, details,
                        string.IsNullOrWhiteSpace(packageInfo.InstallClient) ? null : packageInfo.InstallClient)
                };
                determined++;
            }
            catch (DismLayerException exception)
            {
                var errorCode = DismErrors.TryGetErrorCode(exception);
                Logging.Internals.Log?.Warning(exception,
                    "The details of {0} could not be read: {1}", packageName, DismHostScope.SafeLastError(scope.Host));
                // A failure without a code, or one not fatal for a batch, skips only that package;
                // a fatal one ends the pass and leaves the batch uncompleted.
                if (errorCode is { } code && DismErrors.Describe(code).IsFatalForBatch)
                {
                    Logging.Internals.Log?.Warning(
                        $"GetInstalledUpdates: detail pass stopped after {determined} of {missing.Length} package(s) ({EngineTextCatalog.FormatErrorCode(code)}).");
                    return;
                }
            }

            // A skipped package is still completed, so progress advances through every missing
            // item.
            batch.CompleteItem();
        }

        batch.Complete();
    }
}
