namespace MelsaRa.Shared.Lib.UI.Support.Icons;

/// <summary>Guards the shell icon lookup.</summary>
public static class IconReader
{
    /// <summary>
    /// Whether asking the shell for the icon of the path is unsafe: an empty path, or, with
    /// <paramref name="checkVolume"/>, a path on a local drive that is missing or not ready (the
    /// shell can fail hard on damaged or vanished volumes). Network paths are left to the shell.
    /// </summary>
    public static bool IsShellIconLookupUnsafe(string? path, bool checkVolume)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        if (!checkVolume || path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return false;
        }

        string? root = Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(root))
        {
            return false;
        }

        try
        {
            var drive = new DriveInfo(root);
            return drive.DriveType is DriveType.NoRootDirectory or DriveType.Unknown || !drive.IsReady;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }
}
