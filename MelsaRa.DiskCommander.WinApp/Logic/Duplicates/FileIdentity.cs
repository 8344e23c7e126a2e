using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates;

/// <summary>
/// Which stored file a path names (volume serial number, file index) and how many names it has, so hard
/// links to one file are not taken for copies of it.
/// </summary>
public static class FileIdentity
{
    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    /// <summary>(volume serial, file index, link count) of the file; null when it cannot be read.</summary>
    public static (uint Volume, ulong Index, uint Links)? Of(string path)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using SafeFileHandle handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return GetFileInformationByHandle(handle, out ByHandleFileInformation info)
                ? (info.VolumeSerialNumber, ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow, info.NumberOfLinks)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The files in their order, each stored file once: a later name of a file already listed (a hard
    /// link) is left out. Files without an identity are all kept.
    /// </summary>
    public static List<FileObject> OneNameEach(List<FileObject> files, (uint Volume, ulong Index, uint Links)?[] identities)
    {
        var seen = new HashSet<(uint, ulong)>();
        var result = new List<FileObject>(files.Count);
        for (int i = 0; i < files.Count; i++)
        {
            if (identities[i] is { } id && id.Links > 1 && !seen.Add((id.Volume, id.Index)))
                continue;
            result.Add(files[i]);
        }
        return result;
    }
}

/// <summary>Size and write time of files as they were when a duplicate result was saved.</summary>
public static class DuplicateFingerprints
{
    private static readonly ConditionalWeakTable<FileObject, Tuple<long, DateTime>> Recorded = new();

    public static void Record(FileObject file, long size, DateTime lastWriteUtc) =>
        Recorded.AddOrUpdate(file, Tuple.Create(size, lastWriteUtc));
}

/// <summary>The user's own files (documents, pictures, music, videos, archives), told by their extension.</summary>
public static class DuplicateFileTypes
{
    private static readonly HashSet<string> Own = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp", ".pdf", ".txt", ".rtf", ".csv", ".md",
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic", ".webp", ".raw", ".cr2", ".nef", ".arw", ".dng", ".psd",
        ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".wma",
        ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".m4v", ".mpg", ".mpeg",
        ".zip", ".7z", ".rar", ".tar", ".gz", ".iso",
    };

    public static bool IsOwnFile(string? name) => !string.IsNullOrEmpty(name) && Own.Contains(Path.GetExtension(name));
}
