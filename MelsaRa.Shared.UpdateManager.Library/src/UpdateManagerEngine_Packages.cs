/*
 * Inspects package files against one target and returns one applicability record per file, in the
 * order given. Both arguments must be non-null. The work runs through RequireWritable under the
 * query timeout. An empty list succeeds at once. Otherwise a single read servicing scope is
 * opened, and its session is shared by every file's inspection. Per-item progress and step events
 * are raised around each file, and the scope is released when the call ends.
 */
using System.Collections.Concurrent;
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
    /// Inspects package files against <paramref name="target"/> and reports each file's applicability.
    /// </summary>
    /// <param name="target">The target the files are checked against.</param>
    /// <param name="files">Full paths of existing package files.</param>
    /// <param name="cancellationToken">The signal and deadline that can stop this inspection.</param>
    /// <returns>One <see cref="PackageFileInfo"/> per file, in <paramref name="files"/> order.</returns>
    public EngineResult<IReadOnlyList<PackageFileInfo>> InspectPackageFiles(UpdateTarget target, IReadOnlyList<string> files, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(files);
        return RequireWritable(null, target, false, "PackageInspect", QueryTimeout, cancellationToken, (stopwatch) =>
        {
            UpdateTarget normalized = NormalizeTarget(target);
            Internals.Log?.Info($"InspectPackageFiles {normalized.Kind} {normalized.Key}: {files.Count} file(s).");

            // An empty list returns before any servicing scope is opened, so no session cost is
            // paid.
            if (files.Count == 0)
            {
                return EngineResult<IReadOnlyList<PackageFileInfo>>.Succeeded([], stopwatch.Elapsed);
            }

            EngineResult<ServicingScope> opened = OpenServicingScope(normalized, ServicingAccess.Read, cancellationToken);
            if (!opened.Success || opened.Value is null)
            {
                return FromScopeFailure<IReadOnlyList<PackageFileInfo>>("InspectPackageFiles", stopwatch, opened);
            }

            using ServicingScope scope = opened.Value;
            PackageFileInspector inspector = CreatePackageFileInspector();
            BatchProgress progress = CreateBatchProgress(files.Count);
            List<PackageFileInfo> result = new(files.Count);

            for (int index = 0; index < files.Count; index++)
            {
                // Cancellation is checked before each file. A stop between files throws, and the
                // records gathered so far are not returned.
                cancellationToken.ThrowIfCancellationRequested();
                string file = files[index];
                progress.BeginItem(index);
                RaiseItemStarted(file);
                // Step numbers are 1-based: with three files, the second shows as step 2 of 3.
                RaiseStepChanged(index + 1, files.Count, Text("Step_Checking", PackageOperations.GetFileDisplay(file, null)));
                // Only the Info part of each inspection result is kept, which keeps the list
                // aligned with the input order.
                result.Add(inspector.Inspect(scope.Session, file, cancellationToken).Info);
                progress.CompleteItem();
            }

            progress.Complete();

            Internals.Log?.Info($"InspectPackageFiles: {result.Count(info => info.Applicability == Applicability.Applicable)} of {result.Count} applicable, {result.Count(info => info.Applicability == Applicability.Unknown)} unknown, in {stopwatch.Elapsed}.");
            return EngineResult<IReadOnlyList<PackageFileInfo>>.Succeeded(result, stopwatch.Elapsed);
        });
    }
}
