using MelsaRa.ValnoLio.Desktop.Demo;
using MelsaRa.ValnoLio.Desktop.Shortcuts;
using MelsaRa.ValnoLio.Desktop.StartMenu;
using MelsaRa.ValnoLio.Desktop.Surface;

namespace MelsaRa.ValnoLio.Desktop.Tests;

public sealed class StartMenuTests : IDisposable
{
    /// <summary>
    /// The key ends in a backslash, so an entry's relative path is appended to it directly.
    /// </summary>
    private const string Key = @"SOFTWARE\ALRITRA\ALRITRA ValnoLio\Start Menu\";
    private readonly TempTree _tree = new();

    public void Dispose() => _tree.Dispose();

    /// <summary>
    /// Each pair becomes one Order dword under the Start Menu key, named by the entry's path
    /// relative to the menu root.
    /// </summary>
    private FileRegistryValues Registry(params (string Relative, int Order)[] orders) =>
        new(_tree.File("registry.txt", string.Join("\n", orders.Select(o => $"{Key}{o.Relative}\tOrder\tdword\t{o.Order}"))));

    /// <summary>
    /// Only .lnk files and folders should become entries; desktop.ini and readme.txt must be
    /// skipped, and the empty folders still count.
    /// </summary>
    private string MenuWithTools()
    {
        _tree.File("Menu/Zeta.lnk");
        _tree.File("Menu/Beta.lnk");
        _tree.File("Menu/Alpha.lnk");
        _tree.File("Menu/desktop.ini");
        _tree.Folder("Menu/Games");
        _tree.File("Menu/Tools/b.lnk");
        _tree.File("Menu/Tools/A.lnk");
        _tree.File("Menu/Tools/readme.txt");
        _tree.Folder("Menu/Tools/Sub");
        return Path.Combine(_tree.Root, "Menu");
    }

    private static string[] Names(IEnumerable<StartMenuEntry> entries) => entries.Select(e => e.Name).ToArray();

    [Fact]
    public void Load_ReadsShortcutsAndFolders_OrderedEntriesFirst_FoldersThenNameBelow()
    {
        string root = MenuWithTools();

        // Tools gets Order 0, Beta 1 and Zeta 5; Games and Alpha have none.
        IReadOnlyList<StartMenuEntry> menu = StartMenuTree.Load(root, Registry(("Zeta", 5), ("Beta", 1), ("Tools", 0)));

        // Top level: folders first; within each kind the ordered entries by Order, then by name.
        Assert.Equal(["Tools", "Games", "Beta", "Zeta", "Alpha"], Names(menu));
        StartMenuEntry tools = menu[0];
        Assert.True(tools.IsFolder);
        Assert.Equal(0, tools.Order);
        // Alpha has no stored Order and carries NoOrder.
        Assert.Equal(StartMenuTree.NoOrder, menu[4].Order);
        Assert.Equal(Path.Combine(root, "Zeta.lnk"), menu[3].Path);
        Assert.Equal("Zeta", menu[3].RelativeKey);
        // Below the root: folders first, then names without regard to case; other files skipped.
        Assert.Equal(["Sub", "A", "b"], Names(tools.Children));
        Assert.Empty(menu[1].Children);
    }

    [Fact]
    public void Load_CppParity_SortsByOrder_EqualOrderLaterEntriesFirst()
    {
        string root = MenuWithTools();

        IReadOnlyList<StartMenuEntry> menu = StartMenuTree.Load(root, Registry(("Zeta", 5), ("Beta", 1), ("Tools", 0)),
            StartMenuOrdering.CppParity);

        // A missing Order (-1) sorts before every stored one.
        Assert.Equal(["Games", "Tools", "Alpha", "Beta", "Zeta"], Names(menu));
        // No Order at all inside Tools: the entries come in reverse enumeration order.
        string[] enumerated = Directory.EnumerateFileSystemEntries(Path.Combine(root, "Tools"))
            .Where(p => Directory.Exists(p) || p.EndsWith(".lnk"))
            .Select(p => Path.GetFileNameWithoutExtension(p)).Reverse().ToArray();
        // Nothing inside Tools has an Order, so the expected list is taken from the file system's
        // own enumeration rather than from the names.
        Assert.Equal(enumerated, Names(menu[1].Children));
    }

    [Fact]
    public void Load_CppParity_TwoEntriesOrFewer_KeepEnumerationOrder()
    {
        _tree.File("Menu/First.lnk");
        _tree.File("Menu/Second.lnk");
        string root = Path.Combine(_tree.Root, "Menu");
        // The file system decides the enumeration order, so the test reads it instead of assuming
        // it from the names.
        string[] enumerated = Directory.EnumerateFiles(root).Select(p => Path.GetFileNameWithoutExtension(p)).ToArray();
        // The Order values would sort the two the other way round.
        FileRegistryValues registry = Registry((enumerated[0], 9), (enumerated[1], 1));

        Assert.Equal(enumerated, Names(StartMenuTree.Load(root, registry, StartMenuOrdering.CppParity)));
        // OrderThenName sorts by the Order values 1 then 9, which reverses the enumeration.
        Assert.Equal(Enumerable.Reverse(enumerated), Names(StartMenuTree.Load(root, registry, StartMenuOrdering.OrderThenName)));
        // A menu folder that does not exist loads as an empty list.
        Assert.Empty(StartMenuTree.Load(Path.Combine(_tree.Root, "missing"), registry));
    }

    [Fact]
    public void LaunchPad_ProductShortcutsAndLooseEntriesOnTop_OneGroupPerFolderWithEntries_DepthFirst()
    {
        _tree.File("Desktop/Product B.lnk");
        _tree.File("Desktop/Product A.lnk");
        _tree.File("Desktop/notes.txt");
        _tree.File("Menu/Notes.lnk");
        _tree.File("Menu/Empty/Inner/Deep.lnk");
        _tree.File("Menu/Tools/T.lnk");
        _tree.File("Menu/Tools/More/M.lnk");
        string menuRoot = Path.Combine(_tree.Root, "Menu");

        // Only the two .lnk files on the desktop become product shortcuts; notes.txt is skipped.
        IReadOnlyList<LaunchGroup> groups = LaunchPad.Groups(
            ProductShortcut.Load(Path.Combine(_tree.Root, "Desktop")),
            StartMenuTree.Load(menuRoot, Registry()),
            "Desktop");

        // Empty has no shortcut of its own and gets no group, but its subfolder Inner does; groups
        // follow the tree depth first.
        Assert.Equal(["Desktop", "Inner", "Tools", "More"], groups.Select(g => g.Title));
        // Product shortcuts come first, sorted by name, then the loose top-level menu entries.
        Assert.Equal(["Product A", "Product B", "Notes"], groups[0].Tiles.Select(t => t.Caption));
        Assert.Equal(Path.Combine(_tree.Root, "Desktop", "Product A.lnk"), groups[0].Tiles[0].LinkFile);
        Assert.Equal([new LaunchTile("Deep", Path.Combine(menuRoot, "Empty", "Inner", "Deep.lnk"))], groups[1].Tiles);
        Assert.Equal(["T"], groups[2].Tiles.Select(t => t.Caption));

        // Nothing at all gives no group, not an empty top group.
        Assert.Empty(LaunchPad.Groups([], [], "Desktop"));
    }
}
