using System.Collections.Generic;

using MelsaRa.Shared.UpdateManager.Library.History;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

/// <summary>
/// Ein Historien-Eintrag in Exportgestalt.
/// </summary>
internal sealed record HistoryEntryExport
{
    /// <summary>Datensatz-Identität.</summary>
    public System.Guid EntryId { get; init; }

    /// <summary>Hand-Update-Batch-Kennung.</summary>
    public string BatchId { get; init; } = string.Empty;

    /// <summary>Zeitpunkt als UTC-Zeit.</summary>
    public System.DateTime TimestampUtc { get; init; }

    /// <summary>Art des Eintrags.</summary>
    public OperationType Operation { get; init; }

    /// <summary>Ergebnis.</summary>
    public Results.ItemOutcome Outcome { get; init; }

    /// <summary>Schlüssel des Zieles.</summary>
    public string TargetKey { get; init; } = string.Empty;

    /// <summary>Ziel-Art.</summary>
    public Targets.UpdateTargetKind TargetKind { get; init; }

    /// <summary>Ziel-Anzeigepfad.</summary>
    public string TargetDisplayPath { get; init; } = string.Empty;

    /// <summary>Akteur.</summary>
    public string Operator { get; init; } = string.Empty;

    /// <summary>Rechner.</summary>
    public string Host { get; init; } = string.Empty;

    /// <summary>Produktversion.</summary>
    public string? ProductVersion { get; init; }

    /// <summary>Einzelziel des Eintrags.</summary>
    public string Item { get; init; } = string.Empty;

    /// <summary>Titel des Ziels.</summary>
    public string? Title { get; init; }

    /// <summary>KB-Nummer.</summary>
    public string? KbArticleId { get; init; }

    /// <summary>Quellpfad.</summary>
    public string? SourcePath { get; init; }

    /// <summary>Quell-Hash.</summary>
    public string? SourceSha256 { get; init; }

    /// <summary>Hinzugefügte Pakete.</summary>
    public IReadOnlyList<string> AddedPackages { get; init; } = System.Array.Empty<string>();

    /// <summary>Entfernte Pakete.</summary>
    public IReadOnlyList<string> RemovedPackages { get; init; } = System.Array.Empty<string>();

    /// <summary>Maschinenlesbarer Fehlercode.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>Katalogschlüssel der Meldung.</summary>
    public string? MessageKey { get; init; }

    /// <summary>Meldungs-Platzhalter.</summary>
    public IReadOnlyList<string> MessageArgs { get; init; } = System.Array.Empty<string>();

    /// <summary>Rohtext.</summary>
    public string? Message { get; init; }

    /// <summary>Technisches Detail.</summary>
    public string? Detail { get; init; }

    /// <summary>Neustart nötig.</summary>
    public bool RebootRequired { get; init; }

    /// <summary>Referenzierte Hand-Update-Batch-Kennung eines Zurückrollens.</summary>
    public string? RollbackOfBatchId { get; init; }

    /// <summary>Als übernommen markiert.</summary>
    public bool Imported { get; init; }
}
