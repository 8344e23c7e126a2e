/*
 * Immutable export envelope carrying a schema tag, a generation timestamp and history entries;
 * entries default to an empty, non-null list.
 */
using System;
using System.Collections.Generic;
using MelsaRa.Shared.UpdateManager.Library.Packages;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

internal sealed record HistoryExport
{
    public string Schema { get; init; } = "ooum.history/1";
    public DateTime GeneratedUtc { get; init; }
    public IReadOnlyList<HistoryEntryExport> Entries { get; init; } = Array.Empty<HistoryEntryExport>();
}
