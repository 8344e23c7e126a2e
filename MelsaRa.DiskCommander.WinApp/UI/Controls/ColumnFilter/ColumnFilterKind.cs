namespace MelsaRa.DiskCommander.WinApp.UI.Controls.ColumnFilter;

/// <summary>
/// The different kind of filter that are supported
/// </summary>
public enum ColumnFilterKind
{
    /// <summary>
    /// None means no column filter is active; the other members each pick one column to filter on.
    /// </summary>
    None,
    Name,
    DateModified,
    FileType,
    Size
}
