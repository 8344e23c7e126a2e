using System.Runtime.InteropServices;

namespace MelsaRa.Shared.Lib.Support;

/// <summary>
/// Size and free space of the volume a path lies on: a drive, a mounted folder or a network
/// share. The path need not exist yet; its nearest existing folder is asked.
/// </summary>
public class DriveInfoEx
{
    /// <summary>Size and free space of a volume in bytes.</summary>
    public sealed class FileSystemProperties
    {
        public long TotalBytes { get; init; }

        /// <summary>The bytes free for the current user (quotas taken into account).</summary>
        public long FreeBytes { get; init; }
    }

    public DriveInfoEx(string path)
    {
        FSProperties = Query(path);
    }

    /// <summary>The volume's sizes; null when the volume cannot be asked.</summary>
    public FileSystemProperties? FSProperties { get; }

    private static FileSystemProperties? Query(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        string? folder;
        try
        {
            folder = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return null;
        }
        while (folder != null && !Directory.Exists(folder))
        {
            folder = Path.GetDirectoryName(folder);
        }
        if (folder == null)
        {
            return null;
        }

        if (OperatingSystem.IsWindows())
        {
            if (!GetDiskFreeSpaceEx(folder.EndsWith('\\') ? folder : folder + "\\", out ulong freeForUser, out ulong total, out _))
            {
                return null;
            }
            return new FileSystemProperties { TotalBytes = (long)total, FreeBytes = (long)freeForUser };
        }

        try
        {
            var drive = new DriveInfo(folder);
            return drive.IsReady ? new FileSystemProperties { TotalBytes = drive.TotalSize, FreeBytes = drive.AvailableFreeSpace } : null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);
}
