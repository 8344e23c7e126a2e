using System;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

internal sealed partial record WuHistoryExport
{
    /// <summary>
    /// Parameterloser Konstruktor mit Standardwerten für Schema und Einträge.
    /// </summary>
    public WuHistoryExport()
    {
        // Entries defaults to an empty array, so callers can enumerate without a null check.
        Schema = "ooum.wu-history/1";
        Entries = Array.Empty<WuHistoryEntryExport>();
    }
}
