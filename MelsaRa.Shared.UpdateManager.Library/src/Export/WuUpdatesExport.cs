using System.Collections.Generic;

using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

/// <summary>
/// Ein Windows-Update-Suchergebnis in Exportgestalt.
/// </summary>
internal sealed record WuUpdatesExport
{
    /// <summary>Schema (<c>eltevel.wu-updates/1</c>).</summary>
    public string Schema { get; init; } = "eltevel.wu-updates/1";

    /// <summary>Erzeugungszeit.</summary>
    public System.DateTime GeneratedUtc { get; init; }

    /// <summary>Suchumfang der Erhebung.</summary>
    public WuSearchScope Scope { get; init; }

    /// <summary>Suchkriterium.</summary>
    public string Criteria { get; init; } = string.Empty;

    /// <summary>Suchzeitpunkt.</summary>
    public System.DateTime SearchedUtc { get; init; }

    /// <summary>Suche ergibt systemweiten Neustart.</summary>
    public bool SystemRestartRequired { get; init; }

    /// <summary>Ergebnis-Updates.</summary>
    public IReadOnlyList<WuUpdateExport> Updates { get; init; } = System.Array.Empty<WuUpdateExport>();
}
