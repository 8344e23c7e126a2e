using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library;

public sealed partial class UpdateManagerEngine
{
    /// <summary>
    /// Finds the local Windows installations and lists the mounted images. A result that carries a
    /// warning is usable; the mount points are then not listed.
    /// </summary>
    /// <param name="cancellationToken">The signal and deadline that can stop this call.</param>
    /// <returns>The discovered targets, the mounts after the local ones.</returns>
    public EngineResult<IReadOnlyList<TargetInfo>> DiscoverTargets(CancellationToken cancellationToken)
    {
        // Discovery takes no target and runs under the quick timeout.
        return RequireWritable(null, null, false, "DiscoverTargets", QuickTimeout, cancellationToken, (stopwatch) =>
        {
            Internals.Log?.Info("DiscoverTargets started.");

            List<TargetInfo> targets = [.. _discovery.FindLocalTargets(cancellationToken)];
            // A failure to list mounts comes back as a warning instead of failing the call; the
            // local targets found so far are still returned.
            string? mountWarning = DiscoverMounts(targets, cancellationToken);

            Internals.Log?.Info($"DiscoverTargets: {targets.Count} target(s) in {stopwatch.Elapsed}{(mountWarning is not null ? ", mount points not listed" : string.Empty)}.");
            return EngineResult<IReadOnlyList<TargetInfo>>.Succeeded(targets, stopwatch.Elapsed, mountWarning);
        });
    }
}
