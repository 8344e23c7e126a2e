using MelsaRa.Shared.Lib.Base.FileEx;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace MelsaRa.DiskCommander.WinApp.Logic;

/// <summary>
/// Wo eine Backup-Datei herkommt, darauf wird unter „Zurückspielen" verwiesen: auf das
/// richtige Laufwerk, im gleichen Ordner wie beim Sichern.
/// </summary>
public static class BackupRestore
{
    /// <summary>
    /// Matches a bare drive name such as "D:" or "D:\", and nothing longer.
    /// </summary>
    private static readonly Regex DriveRoot = new(@"^[A-Za-z]:\\?$");

    /// <summary>
    /// Der gesicherte Laufwerksbuchstabe aus dem Namen des Backup-Laufwerks (<c>D:\</c>);
    /// <c>null</c> bei einem Backup, das nicht aus einem Laufwerk stammt (z. B. Registry).
    /// </summary>
    public static string? OriginalRootOf(FileObject? volume)
    {
        // A null volume or a null name becomes an empty string, which fails the match and gives
        // null.
        var name = volume?.AbstractRootVolume?.Name ?? string.Empty;
        // Normalises both forms to an uppercase root, so "d:" becomes "D:\".
        return DriveRoot.IsMatch(name) ? char.ToUpperInvariant(name[0]) + ":\\" : null;
    }

    /// <summary>
    /// Wo die Datei nach „Zurückspielen" zu liegen kommt — im gleichen Ordner wie beim Sichern.
    /// </summary>
    public static string? OriginalPathOf(FileObject item)
    {
        var volume = item.MountedImageVolume;
        var root = OriginalRootOf(volume);
        if (root is null)
        {
            return null;
        }
        var mounted = volume!.FullPath;
        var full = item.FullPath;
        // The path relative to the mounted image: "X:\img\Users\a.txt" under "X:\img" gives
        // "Users\a.txt". A path outside the image maps to the drive root.
        var relative = full.StartsWith(mounted, StringComparison.OrdinalIgnoreCase)
            ? full[mounted.Length..].TrimStart('\\', '/')
            : string.Empty;
        return relative.Length == 0 ? root : Path.Combine(root, relative);
    }

    /// <summary>
    /// Ob die Anzeige auf das Ziel von <see cref="OriginalPathOf"/> hinweisen darf — nur,
    /// wenn das Laufwerk dort angeschlossen ist.
    /// </summary>
    public static bool CanRestoreToOriginal(FileObject? place) =>
        OriginalRootOf(place?.MountedImageVolume) is { } root && Directory.Exists(root);
}
