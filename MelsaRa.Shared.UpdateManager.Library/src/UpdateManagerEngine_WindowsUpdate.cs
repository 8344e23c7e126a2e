using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

namespace MelsaRa.Shared.UpdateManager.Library;

public sealed partial class UpdateManagerEngine
{
    /// <summary>
    /// Searches Windows Update for updates applicable to the running operating system; not
    /// available on Windows PE.
    /// </summary>
    /// <param name="settings">Scope, drivers, criteria, server and online flag; null takes the defaults.</param>
    /// <param name="cancellationToken">The signal and deadline that can stop this call.</param>
    /// <returns>The available updates; rejected on Windows PE.</returns>
    public EngineResult<WuSearchResult> SearchWindowsUpdates(WuSearchOptions? settings, CancellationToken cancellationToken)
    {
        settings = (settings ?? new WuSearchOptions()) with { ScanningInstalled = false };
        return RequireWritable(null, null, false, "SearchWindowsUpdates", WindowsUpdateTimeout, cancellationToken, (stopwatch) =>
        {
            if (_services.SystemEnvironment.IsWindowsPE)
            {
                return Reject<WuSearchResult>("SearchWindowsUpdates", stopwatch, OperationOutcome.NotSupported, Text("Wu_NotSupportedForTarget"));
            }
            cancellationToken.ThrowIfCancellationRequested();
            Internals.Log?.Info($"SearchWindowsUpdates: scope {settings.Scope}, drivers {settings.IncludeDrivers}, server {settings.Server}, online {settings.Online}{(string.IsNullOrWhiteSpace(settings.Criteria) ? string.Empty : ", custom criteria")}.");

            WuSearchResult result = WindowsUpdateWork.Search(new WindowsUpdateHost(this), settings, cancellationToken);

            Internals.Log?.Info($"SearchWindowsUpdates: {result.Updates.Count} update(s) for \"{result.Criteria}\", restart required {result.SystemRestartRequired}, in {stopwatch.Elapsed}.");
            return EngineResult<WuSearchResult>.Succeeded(result, stopwatch.Elapsed);
        });
    }

    /// <summary>
    /// Reads up to <paramref name="maxEntries"/> entries of the Windows Update history; not
    /// available on Windows PE.
    /// </summary>
    /// <param name="maxEntries">The page size.</param>
    /// <param name="cancellationToken">The signal and deadline that can stop this call.</param>
    /// <returns>Up to <paramref name="maxEntries"/> entries.</returns>
    public EngineResult<IReadOnlyList<WuHistoryEntry>> GetWindowsUpdateHistory(int maxEntries, CancellationToken cancellationToken)
    {
        return RequireWritable(null, null, false, "GetWindowsUpdateHistory", QuickTimeout, cancellationToken, (stopwatch) =>
        {
            if (_services.SystemEnvironment.IsWindowsPE)
            {
                return Reject<IReadOnlyList<WuHistoryEntry>>("GetWindowsUpdateHistory", stopwatch, OperationOutcome.NotSupported, Text("Wu_NotSupportedForTarget"));
            }
            IReadOnlyList<WuHistoryEntry> entries = WindowsUpdateWork.GetHistory(new WindowsUpdateHost(this), maxEntries, cancellationToken);
            Internals.Log?.Info($"GetWindowsUpdateHistory: {entries.Count} entr{(entries.Count == 1 ? "y" : "ies")} (at most {maxEntries}), in {stopwatch.Elapsed}.");
            return EngineResult<IReadOnlyList<WuHistoryEntry>>.Succeeded(entries, stopwatch.Elapsed);
        });
    }

}
