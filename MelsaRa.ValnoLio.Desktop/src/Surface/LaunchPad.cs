using MelsaRa.ValnoLio.Desktop.Shortcuts;
using MelsaRa.ValnoLio.Desktop.StartMenu;

namespace MelsaRa.ValnoLio.Desktop.Surface;

/// <summary>
/// One tile of a launch group: caption and launch file.
/// </summary>
/// <param name="Caption">The caption shown on the tile</param>
/// <param name="LinkFile">The shortcut to start</param>
public sealed record LaunchTile(string Caption, string LinkFile);

/// <summary>
/// A group of tiles. <c>Tiles</c> is never empty: <see cref="LaunchPad.Groups"/> drops empty groups.
/// </summary>
/// <param name="Title">Folder name, or the top title for the product shortcuts</param>
/// <param name="Tiles">The tiles of the group</param>
public sealed record LaunchGroup(string Title, IReadOnlyList<LaunchTile> Tiles);

/// <summary>
/// Builds the launch groups from product shortcuts and a Start Menu tree; every group it returns
/// has at least one tile.
/// </summary>
public static class LaunchPad
{
    /// <summary>
    /// The product shortcuts first, then the loose Start Menu entries, then one group per folder
    /// that holds entries; a folder without entries of its own leaves no empty group behind.
    /// </summary>
    /// <param name="topTitle">The Desktop has no folder name of its own</param>
    public static IReadOnlyList<LaunchGroup> Groups(IReadOnlyList<ProductShortcut> desktop,
            IReadOnlyList<StartMenuEntry> menu, string topTitle)
    {
        List<LaunchGroup> groups = [];
        List<LaunchTile> top = [];
        top.AddRange(desktop.Select(d => new LaunchTile(d.Caption, d.LinkFile))); // product shortcut first
        top.AddRange(Tiles(menu)); // then the loose Start Menu entries
        List<LaunchTile> topTiles = top;
        if (topTiles.Count > 0)
        {
            groups.Add(new LaunchGroup(topTitle, topTiles));
        }

        // Only top-level folders start here; Walk then adds nested folders depth-first, each
        // parent's group before its children's groups.
        foreach (StartMenuEntry folder in menu.Where(e => e.IsFolder)) // each folder becomes a group of its own
        {
            Walk(folder, groups);
        }

        return groups;
    }

    private static void Walk(StartMenuEntry folder, List<LaunchGroup> groups)
    {
        List<LaunchTile> tiles = Tiles(folder.Children);
        // Group titles are bare folder names, so two nested folders with the same name give two
        // groups with the same title.
        if (tiles.Count > 0) // no extra group acquired when there's only another folder in here
        {
            groups.Add(new LaunchGroup(folder.Name, tiles));
        }

        foreach (StartMenuEntry sub in folder.Children.Where(e => e.IsFolder))
        {
            Walk(sub, groups);
        }
    }

    /// <summary>
    /// Folders are skipped here. The caption is the entry name, which has no ".lnk" suffix, while
    /// LinkFile keeps the full path.
    /// </summary>
    private static List<LaunchTile> Tiles(IEnumerable<StartMenuEntry> entries) =>
        entries.Where(e => !e.IsFolder).Select(e => new LaunchTile(e.Name, e.Path)).ToList();
}
