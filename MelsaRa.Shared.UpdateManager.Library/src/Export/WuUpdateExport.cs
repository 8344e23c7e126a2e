using System;
using System.Collections.Generic;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

/// <summary>
/// Export-Modell für einen einzelnen Windows-Update-Eintrag.
/// </summary>
internal sealed partial record WuUpdateExport
{
    /// <summary>Windows-UpdateID; GUID ohne Revisions-Suffix.</summary>
    public string UpdateId { get; init; }

    /// <summary>Revisions-Nummer des Updates.</summary>
    public int RevisionNumber { get; init; }

    /// <summary>Update-Titel.</summary>
    public string Title { get; init; }

    /// <summary>Beschreibung des Updates.</summary>
    public string Description { get; init; }

    /// <summary>Zugehörige KB-Artikel-IDs; immer zugewiesen (ggf. leer).</summary>
    public IReadOnlyList<string> KbArticleIds { get; init; }

    /// <summary>Art des Updates.</summary>
    public WuUpdateType Type { get; init; }

    /// <summary>Klassifizierung des Updates (Update, Tool, …).</summary>
    public string Classification { get; init; }

    /// <summary>Kategorie-Strings der Update-Kategorien; immer zugewiesen (ggf. leer).</summary>
    public IReadOnlyList<string> Categories { get; init; }

    /// <summary>MSRC-Schweregrad, sofern vorhanden.</summary>
    public string MsrcSeverity { get; init; }

    /// <summary>Ist das Update bereits installiert?</summary>
    public bool IsInstalled { get; init; }

    /// <summary>Ist das Update bereits heruntergeladen?</summary>
    public bool IsDownloaded { get; init; }

    /// <summary>Ist das Update für den Benutzer ausgeblendet?</summary>
    public bool IsHidden { get; init; }

    /// <summary>Ist das Update als zwingend deklariert?</summary>
    public bool IsMandatory { get; init; }

    /// <summary>Ist das Update eine Beta-Version?</summary>
    public bool IsBeta { get; init; }

    /// <summary>Ist das Update deinstallierbar?</summary>
    public bool IsUninstallable { get; init; }

    /// <summary>Ist das Update als BrowseOnly gekennzeichnet?</summary>
    public bool BrowseOnly { get; init; }

    /// <summary>Wurde die Lizenz akzeptiert?</summary>
    public bool LicenseAccepted { get; init; }

    /// <summary>Kann das Update Benutzereingaben anfordern?</summary>
    public bool CanRequestUserInput { get; init; }

    /// <summary>Neustart-Verhalten des Updates.</summary>
    public RestartBehavior RestartBehavior { get; init; }

    /// <summary>Minimale Downloadgröße in Bytes.</summary>
    public long MinDownloadSize { get; init; }

    /// <summary>Maximale Downloadgröße in Bytes.</summary>
    public long MaxDownloadSize { get; init; }

    /// <summary>Zeitpunkt der letzten Deployment-Änderung (UTC), sofern bekannt.</summary>
    public DateTime? LastDeploymentChangeUtc { get; init; }

    /// <summary>Support-Seite des Updates.</summary>
    public string SupportUrl { get; init; }

    /// <summary>Weitere Informations-URLs; immer zugewiesen (ggf. leer).</summary>
    public IReadOnlyList<string> MoreInfoUrls { get; init; }

    /// <summary>Liste der ersetzten UpdateIDs; immer zugewiesen (ggf. leer).</summary>
    public IReadOnlyList<string> SupersededUpdateIds { get; init; }
}
