/*
 * Names the layouts for listing items, from details through tiles to previews.
 */
namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    public enum ViewMode
    {
        Details,
        SmallTiles,
        MediumTiles,
        LargeTiles,
        LargePreview,
        Icons,
        EmbeddedFullPreview
    }
}
