using MelsaRa.Shared.UpdateManager.Library.Results;

namespace MelsaRa.Shared.UpdateManager.Library.History;

/// <summary>
/// The outcome of reading the on-disk history file. Unreadable is not an
/// empty history: a copy of the damaged file may be kept next to it.
/// </summary>
/// <param name="Entries">The recorded entries, oldest first.</param>
/// <param name="Status">How the read ended.</param>
/// <param name="CorruptCopyPath">
/// The preserved copy of the damaged history file, or null when there is
/// none.
/// </param>
/// <param name="Target">The operation target the file declares, or <see langword="null"/> for files that predate the record.</param>
internal sealed record HistoryReadResult(
    IReadOnlyList<OperationHistoryEntry> Entries,
    HistoryReadStatus Status,
    string? CorruptCopyPath = null,
    HistoryTargetRecord? Target = null);
