/*
 * Holds a versioned marker that lists one provenance record per legacy import, each with a file,
 * its hash, the import time, an entry count and a skipped flag.
 */
using System.Security.Principal;

namespace MelsaRa.Shared.UpdateManager.Library.History;

/// <summary>
/// Per-import record kept for provenance.
/// </summary>
internal sealed record LegacyImportRecord
{
    public string Sid { get; init; } = string.Empty;
    public string File { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public DateTimeOffset ImportedUtc { get; init; }
    public int EntryCount { get; init; }
    public bool Skipped { get; init; }
}

internal sealed class LegacyImportMarker
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Starts as an empty list rather than null on a new marker.
    /// </summary>
    public List<LegacyImportRecord> Imports { get; set; } = new();
}
