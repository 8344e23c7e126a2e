using System.IO;
using System.Runtime.CompilerServices;
using MelsaRa.DiskCommander.WinApp.Properties;

namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates;

/// <summary>
/// Copies that are not the user's to remove: in the program's own folders, in the temp folder, program
/// files, files of a source project, and copies in a reference place of the search. They are not offered
/// for removal.
/// </summary>
public static class OwnedLocations
{
    private static readonly ConditionalWeakTable<FileObject, object> Known = new();

    private static readonly HashSet<string> ProgramExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".drv", ".ocx", ".cpl", ".msi", ".msp", ".mui", ".winmd", ".pdb",
    };

    private static readonly string[] ProjectFolders = { ".git", ".svn", ".hg", ".vs", "node_modules", "packages" };

    /// <summary>Works out (once) where a file of a found group lies, so the review needs no disk access.</summary>
    public static void Prepare(FileObject file) => Known.AddOrUpdate(file, Classify(file.FullPath, file.Name));

    /// <summary>The owned location of <paramref name="file"/> in a search of <paramref name="searched"/>.</summary>
    public static OwnedLocation Of(FileObject file, FileObject? searched)
    {
        if (DuplicateSearchScope.Of(searched)?.PlaceOf(file) is { IsReference: true })
            return OwnedLocation.ReferencePlace;
        return Known.TryGetValue(file, out object? known) ? (OwnedLocation)known : Classify(file.FullPath, file.Name);
    }

    /// <summary>
    /// The copies of a group offered for removal: one member always stays, and owned members are never
    /// offered. A group of 3 with 1 owned member offers 2; with 2 owned members, 1.
    /// </summary>
    public static int Offered(int groupSize, int ownedHere) => Math.Max(0, Math.Min(groupSize - 1, groupSize - ownedHere));

    /// <summary>Files that belong to installed programs, told by their name alone.</summary>
    public static bool IsProgramFile(string? name) => !string.IsNullOrEmpty(name) && ProgramExtensions.Contains(Path.GetExtension(name));

    internal static OwnedLocation Classify(string? path, string? name)
    {
        if (string.IsNullOrEmpty(path))
            return OwnedLocation.None;
        if (IsBelow(path, AppContext.BaseDirectory))
            return OwnedLocation.ProgramFolder;
        if (IsBelow(path, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelsaRa")))
            return OwnedLocation.ProgramCache;
        if (IsBelow(path, Path.GetTempPath()))
            return OwnedLocation.TempFolder;
        if (IsProgramFile(name))
            return OwnedLocation.ProgramFile;
        string[] parts = path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (parts.Any(part => ProjectFolders.Contains(part, StringComparer.OrdinalIgnoreCase)))
            return OwnedLocation.ProjectFolder;
        return OwnedLocation.None;
    }

    private static bool IsBelow(string path, string folder)
    {
        if (string.IsNullOrEmpty(folder))
            return false;
        string prefix = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    public static string Label(OwnedLocation location) => location switch
    {
        OwnedLocation.ProgramFolder => Resources.Dup_Owned_Program,
        OwnedLocation.ProgramCache => Resources.Dup_Owned_Cache,
        OwnedLocation.TempFolder => Resources.Dup_Owned_Temp,
        OwnedLocation.ProgramFile => Resources.Dup_Owned_ProgramFile,
        OwnedLocation.ProjectFolder => Resources.Dup_Owned_Project,
        OwnedLocation.ReferencePlace => Resources.Dup_Owned_Reference,
        _ => string.Empty,
    };

    public static string Explanation(OwnedLocation location) => location switch
    {
        OwnedLocation.ProgramFolder or OwnedLocation.ProgramCache => Resources.Dup_Owned_Program_Tip,
        OwnedLocation.TempFolder => Resources.Dup_Owned_Temp_Tip,
        OwnedLocation.ProgramFile => Resources.Dup_Owned_ProgramFile_Tip,
        OwnedLocation.ProjectFolder => Resources.Dup_Owned_Project_Tip,
        OwnedLocation.ReferencePlace => Resources.Dup_Owned_Reference_Tip,
        _ => string.Empty,
    };
}
