using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

/// <summary>
/// Top-Level Export-Modell der Windows-Update-Historie. Enthält die
/// <see cref="WuHistoryEntryExport"/>-Zeilen der Historie.
/// </summary>
internal sealed partial record WuHistoryExport
{
    /// <summary>
    /// Schema-ID des Exports; Standardwert <c>"ooum.wu-history/1"</c>.
    /// </summary>
    public string Schema { get; init; }

    /// <summary>
    /// Zeitpunkt der Erzeugung des Exports (UTC).
    /// </summary>
    public DateTime GeneratedUtc { get; init; }

    /// <summary>
    /// Liste der Update-Historie-Einträge. Standardmäßig leer — nicht null.
    /// </summary>
    public IReadOnlyList<WuHistoryEntryExport> Entries { get; init; }
}
