using MelsaRa.ValnoLio.Desktop.Registry;

namespace MelsaRa.ValnoLio.Desktop.StartMenu;

public sealed record StartMenuEntry(string Name, string Path, string RelativeKey, int Order,
    IReadOnlyList<StartMenuEntry> Children)
{
    public bool IsFolder { get; init; }
}

public static class StartMenuTree
{
    /// <summary>
    /// Order of an entry that has no <c>Order</c> value in the registry.
    /// </summary>
    public const int NoOrder = -1;

    /// <summary>
    /// Reads the Start Menu folder tree under the root; at the top level folders come first,
    /// then the shortcuts.
    /// </summary>
    public static IReadOnlyList<StartMenuEntry> Load(string root, IRegistryValues registry,
        StartMenuOrdering ordering = StartMenuOrdering.FoldersThenName)
    {
        if (!Directory.Exists(root))
        {
            return [];
        }

        // Trimming the separator lets root.Length + 1 skip exactly one backslash. For example,
        // root "C:\M\" becomes "C:\M", and "C:\M\A\X.lnk" gets the relative key "A\X".
        string full = Path.GetFullPath(root).TrimEnd('\\');
        int total = 0;
        List<StartMenuEntry> entries = Read(full, full, registry, ordering, ref total); // counts every entry read
        // The total counts nested entries as well, so the second read happens only when the whole
        // tree holds at most two entries. That read repeats every registry lookup.
        if (ordering == StartMenuOrdering.CppParity && total <= 2) // two entries or fewer: keep enumeration order
        {
            int ignored = 0;
            entries = Read(full, full, registry, ordering, ref ignored, sort: false);
        }

        // This partition keeps the order from Read within each kind, so top-level folders always
        // come before shortcuts, whatever the ordering.
        List<StartMenuEntry> sorted = [];
        sorted.AddRange(entries.Where(e => e.IsFolder));
        sorted.AddRange(entries.Where(e => !e.IsFolder));
        return sorted;
    }

    /// <summary>
    /// Reads one folder: shortcuts and subfolders, each with the Order value from the registry key
    /// of the same relative name.
    /// </summary>
    private static List<StartMenuEntry> Read(string folder, string root, IRegistryValues registry,
        StartMenuOrdering ordering, ref int total, bool sort = true)
    {
        List<(StartMenuEntry Entry, int Position)> entries = [];
        int position = 0;
        foreach (string path in Directory.EnumerateFileSystemEntries(folder))
        {
            bool isFolder = Directory.Exists(path);
            if (!isFolder && !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) // shortcuts only, no desktop.ini nor other files
            {
                continue;
            }

            // Only Name and RelativeKey drop the ".lnk" suffix; the entry's Path keeps the real
            // file name.
            string stripped = isFolder ? path : path[..^".lnk".Length];
            string relative = stripped[(root.Length + 1)..];
            // A missing value becomes NoOrder (-1). Under CppParity it sorts before every
            // stored Order of 0 or more.
            int? order = registry.GetDword("SOFTWARE\\ALRITRA\\ALRITRA ValnoLio\\Start Menu\\" + relative, "Order");
            ++total;
            // The sort flag is passed down, so an unsorted read stays in enumeration order at
            // every depth.
            List<StartMenuEntry> children = isFolder ? Read(path, root, registry, ordering, ref total, sort) : []; // read real subfolders as well
            entries.Add((new StartMenuEntry(Path.GetFileName(stripped), path, relative, order ?? NoOrder, children)
            {
                IsFolder = isFolder
            }, position++));
        }

        if (!sort)
        {
            return entries.Select(f => f.Entry).ToList();
        }

        // sorting without relying on the framework list sort's stability
        return ordering switch 
        {
            StartMenuOrdering.CppParity 
                => entries.OrderBy(f => f.Entry.Order).ThenByDescending(f => f.Position).Select(f => f.Entry).ToList(), // equal Order: later entries first
            _ when ordering == StartMenuOrdering.FoldersThenName && folder != root    // below the root: folders first, then by name
                => entries.OrderBy(f => f.Entry.IsFolder ? 0 : 1).ThenBy(f => f.Entry.Name, StringComparer.CurrentCultureIgnoreCase).Select(f => f.Entry).ToList(),
            _ => entries.OrderBy(f => f.Entry.Order == NoOrder ? 1 : 0).ThenBy(f => f.Entry.Order).ThenBy(f => f.Entry.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(f => f.Entry).ToList() // ordered entries first, then by name regardless of folder flag
        };
    }
}
