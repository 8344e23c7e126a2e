namespace MelsaRa.ValnoLio.Desktop.Shortcuts;

/// <summary>
/// A product's shortcut on the Desktop: its caption and the shortcut file.
/// </summary>
public sealed record ProductShortcut(string Caption, string LinkFile)
{
    /// <summary>
    /// The .lnk files directly in the folder, by caption (the file name without ".lnk"); a
    /// missing folder gives none.
    /// </summary>
    public static IReadOnlyList<ProductShortcut> Load(string folder) =>
        !Directory.Exists(folder)
            ? []
            : Directory.EnumerateFiles(folder, "*.lnk")
                .Select(file => new ProductShortcut(Path.GetFileNameWithoutExtension(file), file))
                .OrderBy(s => s.Caption, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
}
