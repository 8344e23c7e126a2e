namespace MelsaRa.Shared.Lib.Support;

/// <summary>The verdict on a target path.</summary>
public enum PathCheckResult
{
    Valid,
    /// <summary>The folder does not exist (yet); it can be created.</summary>
    FolderDoesNotExist,
    /// <summary>The folder part of the path names an existing file.</summary>
    FolderIsAFile,
    /// <summary>The path contains characters Windows does not allow.</summary>
    IllegalPathCharacters,
    /// <summary>The path is not a full path of a file (or folder) that could be written.</summary>
    InvalidFile,
    /// <summary>The volume has less free space than required.</summary>
    MissingSpace
}

/// <summary>
/// Checks target paths for backups: a folder target, or a file target whose folder is checked.
/// The path problems are checked first; the free space last, only for a usable path.
/// </summary>
public static class PathValidator
{
    /// <summary>Characters Windows allows in no path (the colon only after a drive letter).</summary>
    private static readonly char[] IllegalCharacters = ['<', '>', '"', '|', '?', '*'];

    /// <summary>Checks a folder that a backup is written into; a missing folder is created on demand.</summary>
    public static PathCheckResult CheckFolder(string? path, ulong? requiredSpace)
    {
        var syntax = CheckSyntax(path);
        if (syntax != PathCheckResult.Valid)
        {
            return syntax;
        }
        return CheckFolderOnDisk(path!, requiredSpace);
    }

    /// <summary>Checks the full path of a backup file: a file name in a usable folder.</summary>
    public static PathCheckResult CheckPath(string? path, ulong? requiredSpace)
    {
        var syntax = CheckSyntax(path);
        if (syntax != PathCheckResult.Valid)
        {
            return syntax;
        }
        string full = path!.Trim();
        if (full.EndsWith('\\') || full.EndsWith('/'))
        {
            return PathCheckResult.InvalidFile;
        }
        string? folder = Path.GetDirectoryName(full);
        string name = Path.GetFileName(full);
        if (string.IsNullOrEmpty(folder) || name.Trim().Trim('.').Length == 0 || Directory.Exists(full))
        {
            return PathCheckResult.InvalidFile;
        }
        return CheckFolderOnDisk(folder, requiredSpace);
    }

    private static PathCheckResult CheckSyntax(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return PathCheckResult.InvalidFile;
        }
        string trimmed = path.Trim();
        if (trimmed.IndexOfAny(IllegalCharacters) >= 0 || trimmed.Any(char.IsControl)
            || trimmed.IndexOf(':', trimmed.Length > 1 && trimmed[1] == ':' ? 2 : 0) >= 0)
        {
            return PathCheckResult.IllegalPathCharacters;
        }
        if (!Path.IsPathFullyQualified(trimmed))
        {
            return PathCheckResult.InvalidFile;
        }
        return PathCheckResult.Valid;
    }

    private static PathCheckResult CheckFolderOnDisk(string folder, ulong? requiredSpace)
    {
        folder = folder.Trim();
        if (File.Exists(folder))
        {
            return PathCheckResult.FolderIsAFile;
        }
        if (!Directory.Exists(folder))
        {
            // A file standing where one of the folders above should be makes the path unusable.
            for (string? parent = Path.GetDirectoryName(folder); parent != null; parent = Path.GetDirectoryName(parent))
            {
                if (File.Exists(parent))
                {
                    return PathCheckResult.FolderIsAFile;
                }
                if (Directory.Exists(parent))
                {
                    break;
                }
            }
        }
        if (requiredSpace is > 0 && new DriveInfoEx(folder).FSProperties is { } properties
            && (ulong)Math.Max(properties.FreeBytes, 0) < requiredSpace.Value)
        {
            return PathCheckResult.MissingSpace;
        }
        return Directory.Exists(folder) ? PathCheckResult.Valid : PathCheckResult.FolderDoesNotExist;
    }
}
