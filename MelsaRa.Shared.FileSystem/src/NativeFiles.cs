using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.Shared.FileSystem;

/// <summary>
/// One entry of a folder on a local or network drive. Times are UTC.
/// </summary>
public class NativeFile
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long Size { get; set; }
    public long SizeOnDisk { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime LastWriteTime { get; set; }
    public FileAttributes FileAttributes { get; set; }
    public bool IsDirectory => FileAttributes.HasFlag(FileAttributes.Directory);
}

/// <summary>
/// Lists the entries of one folder, one per Find call, through FindFirstFileEx/FindNextFile on
/// Windows and System.IO elsewhere. A folder that cannot be read throws a Win32Exception with the
/// system error code (5 = access denied) on the first Find.
/// </summary>
public sealed class NativeFiles : IDisposable
{
    private const int ERROR_FILE_NOT_FOUND = 2;
    private const int ERROR_PATH_NOT_FOUND = 3;
    private const int ERROR_ACCESS_DENIED = 5;
    private const int ERROR_NO_MORE_FILES = 18;
    private const int FIND_FIRST_EX_LARGE_FETCH = 2;

    private readonly string Path;
    private readonly bool UseGetFileInformationByHandleEx;
    /// <summary>
    /// Zero means no search is open. The invalid handle value is never kept here, so Dispose only
    /// closes real handles.
    /// </summary>
    private IntPtr FindHandle = IntPtr.Zero;
    private IEnumerator<FileSystemInfo> Entries;
    /// <summary>
    /// This is set before the first call, so FindFirstFileEx runs only once. Every later call goes
    /// to FindNextFile, even after the first call threw.
    /// </summary>
    private bool Started;
    /// <summary>
    /// Minus one means the cluster size has not been asked for yet. Zero means the query failed,
    /// and sizes on disk then fall back to the length.
    /// </summary>
    private long ClusterSize = -1;

    public NativeFiles(string path, bool useGetFileInformationByHandleEx)
    {
        Path = path;
        UseGetFileInformationByHandleEx = useGetFileInformationByHandleEx;
    }

    /// <summary>
    /// The next entry of the folder ("." and ".." left out), or null when there is none.
    /// </summary>
    public NativeFile Find()
    {
        // On Windows an empty path would otherwise combine to "*" and search the current folder.
        if (string.IsNullOrEmpty(Path))
        {
            return null;
        }

        return OperatingSystem.IsWindows() ? FindWindows() : FindManaged();
    }

    /// <summary>
    /// The file or folder at fullPath itself, or null when it does not exist or cannot be read.
    /// </summary>
    public static NativeFile FindOneFile(string fullPath, bool useGetFileInformationByHandleEx)
    {
        if (string.IsNullOrEmpty(fullPath))
        {
            return null;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The trailing separator is removed so the last part of the path is the name
                // matched. A folder then comes back as one entry.
                var handle = NativeMethods.FindFirstFileEx(fullPath.RemoveLastDirectorySeparator().PrependMaxPathPrefix(), NativeMethods.FindexInfoLevels.FindExInfoBasic,
                    out var data, NativeMethods.FindexSearchOps.FindExSearchNameMatch, IntPtr.Zero, 0);
                if (handle == NativeMethods.INVALID_HANDLE_VALUE)
                {
                    return null;
                }
                // Only the found data is needed, so the search handle is closed at once.
                NativeMethods.FindClose(handle);

                // This instance only lends its folder to build FullPath. No search starts, so
                // disposing it closes nothing. When GetDirectoryName gives null, the name is
                // combined with an empty folder.
                using var files = new NativeFiles(System.IO.Path.GetDirectoryName(fullPath.RemoveLastDirectorySeparator()), useGetFileInformationByHandleEx);
                return files.ToNativeFile(data);
            }

            // A missing path becomes a FileInfo whose Exists is false, so null is returned.
            FileSystemInfo info = Directory.Exists(fullPath) ? new DirectoryInfo(fullPath) : new FileInfo(fullPath);
            return info.Exists ? ToNativeFile(info) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private NativeFile FindWindows()
    {
        while (true)
        {
            NativeMethods.Win32FindData data;
            if (!Started)
            {
                Started = true;
                // FindExInfoBasic leaves the short name empty, and nothing here reads it.
                FindHandle = NativeMethods.FindFirstFileEx(System.IO.Path.Combine(Path, "*").PrependMaxPathPrefix(), NativeMethods.FindexInfoLevels.FindExInfoBasic,
                    out data, NativeMethods.FindexSearchOps.FindExSearchNameMatch, IntPtr.Zero, FIND_FIRST_EX_LARGE_FETCH);
                if (FindHandle == NativeMethods.INVALID_HANDLE_VALUE)
                {
                    // The handle is reset to zero so later calls return null and Dispose does not
                    // close the invalid value.
                    FindHandle = IntPtr.Zero;
                    int error = Marshal.GetLastWin32Error();
                    // An empty folder ends the listing without an error. Other codes, such as
                    // access denied or path not found, throw.
                    if (error == ERROR_FILE_NOT_FOUND || error == ERROR_NO_MORE_FILES)
                    {
                        return null;
                    }
                    throw new Win32Exception(error, Path);
                }
            }
            else if (FindHandle == IntPtr.Zero || !NativeMethods.FindNextFile(FindHandle, out data))
            {
                // Any FindNextFile failure ends the listing as if it were the last entry, so only
                // the first call can throw.
                return null;
            }

            // The loop skips "." and "..", so one Find call may read more than one native entry.
            if (data.cFileName != "." && data.cFileName != "..")
            {
                return ToNativeFile(data);
            }
        }
    }

    private NativeFile ToNativeFile(NativeMethods.Win32FindData data)
    {
        // FILETIME halves are signed ints. Widening through uint keeps a negative low half from
        // setting the high bits, e.g. low -1 and high 0 give 4294967295 ticks.
        var file = new NativeFile
        {
            Name = data.cFileName,
            FullPath = System.IO.Path.Combine(Path ?? string.Empty, data.cFileName),
            FileAttributes = data.dwFileAttributes,
            CreationTime = DateTime.FromFileTimeUtc(((long)(uint)data.ftCreationTime.dwHighDateTime << 32) | (uint)data.ftCreationTime.dwLowDateTime),
            LastWriteTime = DateTime.FromFileTimeUtc(((long)(uint)data.ftLastWriteTime.dwHighDateTime << 32) | (uint)data.ftLastWriteTime.dwLowDateTime),
        };
        // Folders keep Size and SizeOnDisk at zero.
        if (!file.IsDirectory)
        {
            // For example, high 1 and low 16 give 4294967312 bytes.
            file.Size = ((long)data.nFileSizeHigh << 32) | data.nFileSizeLow;
            file.SizeOnDisk = GetSizeOnDisk(file);
        }
        return file;
    }

    /// <summary>
    /// The allocation size: read from the open file when asked to, the real size of compressed
    /// and sparse files, otherwise the size rounded up to whole clusters.
    /// </summary>
    private long GetSizeOnDisk(NativeFile file)
    {
        string path = file.FullPath.PrependMaxPathPrefix();
        if (UseGetFileInformationByHandleEx)
        {
            // The file is opened only to read attributes. Sharing read, write and delete keeps the
            // open from failing on files that others hold open.
            using var handle = NativeMethods.CreateFile(path, NativeMethods.EFileAccess.FILE_READ_ATTRIBUTES,
                NativeMethods.EFileShare.Read | NativeMethods.EFileShare.Write | NativeMethods.EFileShare.Delete, IntPtr.Zero,
                NativeMethods.ECreationDisposition.OpenExisting, NativeMethods.EFileAttributes.BackupSemantics, IntPtr.Zero);
            // If the open or the query fails, the size falls through to the ways below.
            if (!handle.IsInvalid && NativeMethods.GetFileInformationByHandleEx(handle.DangerousGetHandle(), NativeMethods.FILE_INFO_BY_HANDLE_CLASS.FileStandardInfo,
                    out var info, (uint)Marshal.SizeOf<NativeMethods.FILE_STANDARD_INFO>()))
            {
                return info.AllocationSize.ToInt64();
            }
        }

        if ((file.FileAttributes & (FileAttributes.Compressed | FileAttributes.SparseFile)) != 0)
        {
            uint low = NativeMethods.GetCompressedFileSizeW(path, out uint high);
            // uint.MaxValue is also a valid low half, so it counts as failure only when the last
            // error is nonzero.
            if (low != uint.MaxValue || Marshal.GetLastWin32Error() == 0)
            {
                return ((long)high << 32) | low;
            }
        }

        // The cluster size is asked for once, from the root of the first file, and reused for
        // every later file of this instance.
        if (ClusterSize < 0)
        {
            string root = System.IO.Path.GetPathRoot(file.FullPath).AddMissingDirectorySeparator();
            ClusterSize = NativeMethods.GetDiskFreeSpaceW(root, out uint sectorsPerCluster, out uint bytesPerSector, out _, out _) != 0
                ? (long)sectorsPerCluster * bytesPerSector : 0;
        }
        // This rounds up to whole clusters, e.g. 5000 bytes with 4096 byte clusters give 8192. An
        // empty file gives 0.
        return ClusterSize > 0 ? (file.Size + ClusterSize - 1) / ClusterSize * ClusterSize : file.Size;
    }

    private NativeFile FindManaged()
    {
        try
        {
            // The enumerator is created on the first call and kept, so each call moves one entry
            // further.
            Entries ??= new DirectoryInfo(Path).EnumerateFileSystemInfos().GetEnumerator();
            return Entries.MoveNext() ? ToNativeFile(Entries.Current) : null;
        }
        catch (UnauthorizedAccessException e)
        {
            // Managed errors are mapped to the Win32 codes the Windows path uses, so callers
            // handle one exception type.
            throw new Win32Exception(ERROR_ACCESS_DENIED, e.Message);
        }
        catch (DirectoryNotFoundException e)
        {
            throw new Win32Exception(ERROR_PATH_NOT_FOUND, e.Message);
        }
    }

    /// <summary>
    /// No allocation size is read here, so SizeOnDisk equals the length. Folders keep zero.
    /// </summary>
    private static NativeFile ToNativeFile(FileSystemInfo info)
    {
        var file = new NativeFile
        {
            Name = info.Name,
            FullPath = info.FullName,
            FileAttributes = info.Attributes,
            CreationTime = info.CreationTimeUtc,
            LastWriteTime = info.LastWriteTimeUtc,
        };
        if (info is FileInfo fileInfo)
        {
            file.Size = fileInfo.Length;
            file.SizeOnDisk = fileInfo.Length;
        }
        return file;
    }

    public void Dispose()
    {
        // The fields are cleared, so a second Dispose does nothing.
        if (FindHandle != IntPtr.Zero)
        {
            NativeMethods.FindClose(FindHandle);
            FindHandle = IntPtr.Zero;
        }
        Entries?.Dispose();
        Entries = null;
    }
}
