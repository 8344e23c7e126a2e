using System;
using System.Collections.Generic;

using MelsaRa.Shared.UpdateManager.Library.Packages;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>
/// Immutable snapshot of one <c>IUpdate</c> created from a Windows Update Agent search result.
/// </summary>
/// <remarks>
/// A WUA update object can later be downloaded or installed. This record copies the searchable update
/// metadata while keeping any required <c>IUpdate</c> wrapper outside the value object.
/// </remarks>
public sealed record WuUpdate
{
    /// <summary>
    /// Gets the Windows Update <c>UpdateID</c> GUID.
    /// </summary>
    public required string UpdateId { get; init; }

    /// <summary>
    /// Gets the WUA update revision number paired with <see cref="UpdateId"/>.
    /// </summary>
    public int RevisionNumber { get; init; }

    /// <summary>
    /// Gets the update title returned by WUA.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// Gets the vendor-provided update description.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Gets KB article identifiers without the <c>KB</c> prefix, for example <c>5031356</c>.
    /// </summary>
    public IReadOnlyList<string> KbArticleIds { get; init; } = [];

    /// <summary>
    /// Gets the broad WUA software or driver classification derived from the update type.
    /// </summary>
    public WuUpdateType Type { get; init; }

    /// <summary>
    /// Gets the raw WUA update classification category name.
    /// </summary>
    public string Classification { get; init; } = string.Empty;

    /// <summary>
    /// Gets all category names assigned to the update by Windows Update.
    /// </summary>
    public IReadOnlyList<string> Categories { get; init; } = [];

    /// <summary>
    /// Gets the Microsoft security severity rating, or an empty string when no rating is available.
    /// </summary>
    public string MsrcSeverity { get; init; } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether WUA reported the update as installed.
    /// </summary>
    public bool IsInstalled { get; init; }

    /// <summary>
    /// Gets a value indicating whether WUA reported that update content was downloaded.
    /// </summary>
    public bool IsDownloaded { get; init; }

    /// <summary>
    /// Gets a value indicating whether WUA reported the update as hidden.
    /// </summary>
    public bool IsHidden { get; init; }

    /// <summary>
    /// Gets a value indicating whether WUA reported this update as mandatory.
    /// </summary>
    public bool IsMandatory { get; init; }

    /// <summary>
    /// Gets a value indicating whether WUA reported this update as beta content.
    /// </summary>
    public bool IsBeta { get; init; }

    /// <summary>
    /// Gets a value indicating whether WUA reported the update as uninstallable.
    /// </summary>
    public bool IsUninstallable { get; init; }

    /// <summary>
    /// Gets a value indicating whether WUA marked the update as browse-only.
    /// </summary>
    public bool BrowseOnly { get; init; }

    /// <summary>
    /// Gets a value indicating whether WUA reports the update EULA as already accepted.
    /// </summary>
    public bool LicenseAccepted { get; init; }

    /// <summary>
    /// Gets the EULA text reported by WUA, or an empty string when the update has no EULA text.
    /// </summary>
    public string LicenseText { get; init; } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether WUA reports that the update can request user input.
    /// </summary>
    public bool CanRequestUserInput { get; init; }

    /// <summary>
    /// Gets WUA's raw restart behavior for the update.
    /// </summary>
    public RestartBehavior RestartBehavior { get; init; }

    /// <summary>
    /// Gets the minimum download size WUA can report for the update, in bytes.
    /// </summary>
    public long MinDownloadSize { get; init; }

    /// <summary>
    /// Gets the maximum download size WUA can report for the update, in bytes.
    /// </summary>
    public long MaxDownloadSize { get; init; }

    /// <summary>
    /// Gets the UTC time WUA received the update, if WUA reported it.
    /// </summary>
    public DateTimeOffset? LastDeploymentChangeUtc { get; init; }

    /// <summary>
    /// Gets the update support URL reported by WUA, or an empty string when none is available.
    /// </summary>
    public string SupportUrl { get; init; } = string.Empty;

    /// <summary>
    /// Gets additional help or knowledge base URLs reported for the update.
    /// </summary>
    public IReadOnlyList<string> MoreInfoUrls { get; init; } = [];

    /// <summary>
    /// Gets superseded update IDs in <c>UpdateID:RevisionNumber</c> format.
    /// </summary>
    public IReadOnlyList<string> SupersededUpdateIds { get; init; } = [];
}
