namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// The View menu's results layout.
/// </summary>
public enum ViewMode
{
    /// <summary>The tree view with sortable columns.</summary>
    Details,

    /// <summary>Small tiles.</summary>
    SmallTiles,

    /// <summary>Medium tiles.</summary>
    MediumTiles,

    /// <summary>Large tiles.</summary>
    LargeTiles,

    /// <summary>Full-size content previews.</summary>
    LargePreview,

    /// <summary>Small-icon grid.</summary>
    Icons,

    /// <summary>Detailed rows plus an inline full content preview.</summary>
    EmbeddedFullPreview,
}
