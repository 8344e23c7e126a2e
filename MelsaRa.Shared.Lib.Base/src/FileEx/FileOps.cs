using System.Diagnostics.CodeAnalysis;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.FileEx;

/// <summary>
/// Path and file helpers for Windows paths (<c>\</c>, <c>/</c> also accepted as separator), usable
/// as extension methods of string. Long paths get the <c>\\?\</c> prefix where Windows needs it.
/// </summary>
public static class FileOps
{
    private const string MaxPathPrefix = @"\\?\";
    private const string MaxPathUncPrefix = @"\\?\UNC\";

    private static bool IsSeparator(char c) => c == '\\' || c == '/';

    /// <summary>The path ending in a directory separator ("C:\Temp" → "C:\Temp\"); empty and null stay as they are.</summary>
    [return: NotNullIfNotNull(nameof(path))]
    public static string? AddMissingDirectorySeparator(this string? path)
    {
        if (string.IsNullOrEmpty(path) || IsSeparator(path[^1]))
        {
            return path;
        }
        return path + (path.Contains('\\') || !path.Contains('/') ? '\\' : '/');
    }

    /// <summary>
    /// The path without its trailing directory separators ("C:\Temp\" → "C:\Temp", "C:\" → "C:").
    /// A path of separators only (a root such as "\" or "/") is kept as it is.
    /// </summary>
    [return: NotNullIfNotNull(nameof(path))]
    public static string? RemoveLastDirectorySeparator(this string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }
        int end = path.Length;
        while (end > 0 && IsSeparator(path[end - 1]))
        {
            end--;
        }
        return end == 0 ? path : path[..end];
    }

    /// <summary>
    /// Prepends <c>\\?\</c> (<c>\\?\UNC\</c> for a share) to a rooted path, so Windows accepts it
    /// beyond MAX_PATH. Relative and already prefixed paths, and other systems' paths, stay as they are.
    /// </summary>
    [return: NotNullIfNotNull(nameof(path))]
    public static string? PrependMaxPathPrefix(this string? path)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith(MaxPathPrefix, StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            return path;
        }
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return MaxPathUncPrefix + path[2..];
        }
        if (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && IsSeparator(path[2]))
        {
            return MaxPathPrefix + path.Replace('/', '\\');
        }
        return path;
    }

    /// <summary>The last part of the path ("C:\Temp\a.txt" → "a.txt", "C:\Temp\" → "Temp").</summary>
    [return: NotNullIfNotNull(nameof(path))]
    public static string? GetFileName(this string? path)
    {
        if (path == null)
        {
            return null;
        }
        var trimmed = RemoveLastDirectorySeparator(path);
        int index = trimmed.Length - 1;
        while (index >= 0 && !IsSeparator(trimmed[index]))
        {
            index--;
        }
        return trimmed[(index + 1)..];
    }

    /// <summary>
    /// The folder that holds the path ("C:\Temp\a.txt" → "C:\Temp", "C:\Temp\" → "C:\"); null for a
    /// root or a path without a folder.
    /// </summary>
    public static string? GetParent(this string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        var trimmed = RemoveLastDirectorySeparator(path);
        int index = trimmed.Length - 1;
        while (index >= 0 && !IsSeparator(trimmed[index]))
        {
            index--;
        }
        if (index < 0)
        {
            return null;
        }
        var parent = trimmed[..index];
        // A drive ("C:") or the root of a rooted path keeps its separator.
        if (parent.Length == 0 || (parent.Length == 2 && parent[1] == ':'))
        {
            return trimmed[..(index + 1)];
        }
        // The parent of a share root ("\\server\share") is none.
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal) && parent.LastIndexOf('\\') <= 1)
        {
            return null;
        }
        return parent;
    }

    /// <summary>Whether the folder exists; long paths are checked with the <c>\\?\</c> prefix.</summary>
    public static bool DirectoryExists(this string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }
        return Directory.Exists(path) || (OperatingSystem.IsWindows() && Directory.Exists(PrependMaxPathPrefix(path)));
    }

    /// <summary>
    /// Deletes the file, also when it is read-only. Returns true when the file is gone afterwards
    /// (also when it was not there); a failure is logged and returns false.
    /// </summary>
    public static bool Delete(this string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }
        try
        {
            var file = new FileInfo(OperatingSystem.IsWindows() ? PrependMaxPathPrefix(path) : path);
            if (!file.Exists)
            {
                return true;
            }
            if (file.IsReadOnly)
            {
                file.IsReadOnly = false;
            }
            file.Delete();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            Internals.Log?.Warning(ex, "The file '{0}' could not be deleted", path);
            return false;
        }
    }
}
