using MelsaRa.Shared.UpdateManager.Library.History;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>
/// In-detail markers on the shared operation history. Install details read
/// "Windows Update &lt;Type&gt; update, revision &lt;n&gt;"; the driver marker an
/// install detail carries identifies driver updates.
/// </summary>
internal static class WuHistoryDetail
{
    private const string Prefix = "Windows Update ";

    /// <summary>One applied update's detail line: type, revision and, when given, the agent result.</summary>
    internal static string Format(WuUpdate update, WuItemResult? result = null)
    {
        ArgumentNullException.ThrowIfNull(update);
        // Invariant formatting keeps the revision digits culture-free, because IsDriverUpdate
        // later matches this text by exact prefix.
        var detail = FormattableString.Invariant($"{Prefix}{update.Type} update, revision {update.RevisionNumber}");
        return result is { } outcome
            ? FormattableString.Invariant($"{detail}, result {outcome.ResultCode}, HRESULT {EngineTextCatalog.FormatErrorCode(outcome.HResult)}")
            : detail;
    }

    /// <summary>Whether an install entry is a driver applied through Windows Update.</summary>
    internal static bool IsDriverUpdate(OperationHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The prefix "Windows Update Driver " depends on WuUpdateType.Driver printing as "Driver"
        // in Format; renaming the enum member breaks this match.
        return entry.Operation == OperationType.WindowsUpdateInstall
               && entry.Detail is { } detail
               && detail.StartsWith("Windows Update Driver ", StringComparison.Ordinal);
    }
}
