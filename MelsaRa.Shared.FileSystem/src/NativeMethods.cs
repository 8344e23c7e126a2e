/*
 * Declares the platform-invoke entry points into kernel32.dll and mpr.dll, and the enums and
 * structs they marshal. Together they cover directory listing, opening files and reading their
 * standard information, compressed size, disk free space, volume data and mapping mapped drives to
 * network names. A search handle from FindFirstFileEx feeds FindNextFile until it returns false,
 * and is then released with FindClose. The only shared state is the invalid-handle sentinel.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.Shared.FileSystem;

public static class NativeMethods
{
    /// <summary>
    /// The Win32 code that WNetGetConnection returns for a remembered network connection that is
    /// not currently connected.
    /// </summary>
    public const int ERROR_CONNECTION_UNAVAIL = 1201;

    /// <summary>
    /// FindFirstFileEx returns this on failure. Because SetLastError is true, the cause can then be
    /// read with Marshal.GetLastWin32Error.
    /// </summary>
    internal static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    /// <summary>
    /// Fills the first matching entry. dwAdditionalFlags takes FIND_FIRST_EX_* bits and
    /// lpSearchFilter must be IntPtr.Zero for the search operations listed below.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "FindFirstFileEx", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr FindFirstFileEx(string lpFileName, FindexInfoLevels fInfoLevelId,
        out Win32FindData lpFindFileData, FindexSearchOps fSearchOp, IntPtr lpSearchFilter, int dwAdditionalFlags);

    [DllImport("kernel32.dll", EntryPoint = "FindNextFile", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool FindNextFile(IntPtr hFindFile, out Win32FindData lpFindFileData);

    /// <summary>
    /// Closes only search handles from FindFirstFileEx. It does not set the last error.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "FindClose")]
    internal static extern bool FindClose(IntPtr hChangeHandle);

    /// <summary>
    /// With FileStandardInfo, dwBufferSize must be Marshal.SizeOf of FILE_STANDARD_INFO, which is
    /// 24 bytes.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    internal static extern bool GetFileInformationByHandleEx(IntPtr hFile, FILE_INFO_BY_HANDLE_CLASS infoClass,
        out FILE_STANDARD_INFO dirInfo, uint dwBufferSize);

    /// <summary>
    /// The SafeFileHandle closes the native handle when disposed, and IsInvalid reports failure.
    /// Each enum is passed as a 32-bit DWORD. Opening a directory needs BackupSemantics.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(string lpFileName,
        [MarshalAs(UnmanagedType.U4)] EFileAccess dwDesiredAccess,
        [MarshalAs(UnmanagedType.U4)] EFileShare dwShareMode,
        IntPtr lpSecurityAttributes,
        [MarshalAs(UnmanagedType.U4)] ECreationDisposition dwCreationDisposition,
        [MarshalAs(UnmanagedType.U4)] EFileAttributes dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    /// <summary>
    /// Returns the low 32 bits and puts the high ones in lpFileSizeHigh. High 1 and low 16 give (1
    /// &lt;&lt; 32) | 16 = 4294967312. A low value of 0xFFFFFFFF is a failure only if the last
    /// error is nonzero.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetCompressedFileSizeW", SetLastError = true)]
    public static extern uint GetCompressedFileSizeW([In, MarshalAs(UnmanagedType.LPWStr)] string lpFileName,
        [MarshalAs(UnmanagedType.U4)] out uint lpFileSizeHigh);

    /// <summary>
    /// Returns nonzero on success. Free bytes are free clusters × sectors per cluster × bytes per
    /// sector, computed in ulong: 1000 × 8 × 512 = 4096000.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceW", SetLastError = true)]
    public static extern int GetDiskFreeSpaceW([In, MarshalAs(UnmanagedType.LPWStr)] string lpRootPathName,
        out uint lpSectorsPerCluster, out uint lpBytesPerSector, out uint lpNumberOfFreeClusters,
        out uint lpTotalNumberOfClusters);

    /// <summary>
    /// Each StringBuilder needs a capacity of at least its size argument, which is counted in
    /// characters.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", SetLastError = true)]
    public static extern bool GetVolumeInformation(string vol, StringBuilder name, int nameSize, out uint serialNum,
        out uint maxNameLen, out uint flags, StringBuilder fileSysName, int fileSysNameSize);

    /// <summary>
    /// Returns a Win32 error code, 0 on success, rather than setting the last error. The IntPtr
    /// overload lets the caller supply an unmanaged buffer of lpBufferSize bytes.
    /// </summary>
    [DllImport("mpr.dll", EntryPoint = "WNetGetUniversalName", CharSet = CharSet.Auto)]
    public static extern int WNetGetUniversalName(string lpLocalPath, InfoLevel dwInfoLevel,
        ref UNIVERSAL_NAME_INFO lpBuffer, ref int lpBufferSize);

    [DllImport("mpr.dll", EntryPoint = "WNetGetUniversalName", CharSet = CharSet.Auto)]
    public static extern int WNetGetUniversalName(string lpLocalPath, InfoLevel dwInfoLevel,
        IntPtr lpBuffer, ref int lpBufferSize);

    /// <summary>
    /// lpnLength counts characters. On ERROR_MORE_DATA it receives the required length.
    /// </summary>
    [DllImport("mpr.dll", EntryPoint = "WNetGetConnection", CharSet = CharSet.Auto)]
    public static extern int WNetGetConnection(string lpLocalName, StringBuilder lpRemoteName, ref int lpnLength);

    /// <summary>
    /// A 64 bit value that is accessible as two 32 bit halves.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct LargeInteger
    {
        /// <summary>
        /// Low and High overlay the bytes of QuadPart. On little-endian hardware Low holds the
        /// lower four bytes.
        /// </summary>
        [FieldOffset(0)]
        internal int Low;

        [FieldOffset(4)]
        internal int High;

        [FieldOffset(0)]
        internal long QuadPart;

        internal long ToInt64()
        {
            long high = (long)High << 32;
            // Casting Low through uint stops sign extension. With Low = -1 and High = 0 the result
            // is 4294967295, not -1.
            return high | (uint)Low;
        }

        internal static LargeInteger FromInt64(long value)
        {
            LargeInteger result = new LargeInteger();
            // Truncation keeps the low 32 bits: 0x100000002 gives Low 2 and High 1.
            result.Low = (int)value;
            result.High = (int)(value >> 32);
            return result;
        }
    }

    /// <summary>
    /// Values match the Win32 creation dispositions CREATE_NEW through TRUNCATE_EXISTING.
    /// </summary>
    internal enum ECreationDisposition : uint
    {
        New = 1,
        CreateAlways = 2,
        OpenExisting = 3,
        OpenAlways = 4,
        TruncateExisting = 5
    }

    /// <summary>
    /// Several names share a bit because files and directories read it differently, such as
    /// FILE_READ_DATA and FILE_LIST_DIRECTORY. The composites are unions: FILE_GENERIC_READ
    /// 0x120089 = Synchronize 0x100000 | ReadControl 0x20000 | FILE_READ_ATTRIBUTES 0x80 |
    /// FILE_READ_EA 0x8 | FILE_READ_DATA 0x1.
    /// </summary>
    [Flags]
    internal enum EFileAccess : uint
    {
        AccessSystemSecurity = 0x1000000,
        MaximumAllowed = 0x2000000,

        Delete = 0x10000,
        ReadControl = 0x20000,
        WriteDAC = 0x40000,
        WriteOwner = 0x80000,
        Synchronize = 0x100000,

        StandardRightsRequired = 0xF0000,
        StandardRightsRead = ReadControl,
        StandardRightsWrite = ReadControl,
        StandardRightsExecute = ReadControl,
        StandardRightsAll = 0x1F0000,
        SpecificRightsAll = 0xFFFF,

        FILE_READ_DATA = 0x0001,
        FILE_LIST_DIRECTORY = 0x0001,
        FILE_WRITE_DATA = 0x0002,
        FILE_ADD_FILE = 0x0002,
        FILE_APPEND_DATA = 0x0004,
        FILE_ADD_SUBDIRECTORY = 0x0004,
        FILE_CREATE_PIPE_INSTANCE = 0x0004,
        FILE_READ_EA = 0x0008,
        FILE_WRITE_EA = 0x0010,
        FILE_EXECUTE = 0x0020,
        FILE_TRAVERSE = 0x0020,
        FILE_DELETE_CHILD = 0x0040,
        FILE_READ_ATTRIBUTES = 0x0080,
        FILE_WRITE_ATTRIBUTES = 0x0100,

        GenericRead = 0x80000000,
        GenericWrite = 0x40000000,
        GenericExecute = 0x20000000,
        GenericAll = 0x10000000,

        SPECIFIC_RIGHTS_ALL = 0x00FFFF,
        FILE_ALL_ACCESS = 0x1F01FF,
        FILE_GENERIC_READ = 0x120089,
        FILE_GENERIC_WRITE = 0x120116,
        FILE_GENERIC_EXECUTE = 0x1200A0
    }

    /// <summary>
    /// Attribute bits sit in the low word and FILE_FLAG_* options in the high bits, so both go into
    /// one dwFlagsAndAttributes value.
    /// </summary>
    [Flags]
    internal enum EFileAttributes : uint
    {
        Readonly = 0x00000001,
        Hidden = 0x00000002,
        System = 0x00000004,
        Directory = 0x00000010,
        Archive = 0x00000020,
        Device = 0x00000040,
        Normal = 0x00000080,
        Temporary = 0x00000100,
        SparseFile = 0x00000200,
        ReparsePoint = 0x00000400,
        Compressed = 0x00000800,
        Offline = 0x00001000,
        NotContentIndexed = 0x00002000,
        Encrypted = 0x00004000,
        Write_Through = 0x80000000,
        Overlapped = 0x40000000,
        NoBuffering = 0x20000000,
        RandomAccess = 0x10000000,
        SequentialScan = 0x08000000,
        DeleteOnClose = 0x04000000,
        BackupSemantics = 0x02000000,
        PosixSemantics = 0x01000000,
        OpenReparsePoint = 0x00200000,
        OpenNoRecall = 0x00100000,
        FirstPipeInstance = 0x00080000
    }

    /// <summary>
    /// None denies any other open of the file while the handle is held.
    /// </summary>
    [Flags]
    internal enum EFileShare : uint
    {
        None = 0x00000000,
        Read = 0x00000001,
        Write = 0x00000002,
        Delete = 0x00000004
    }

    /// <summary>
    /// The numbering must match the native enumeration order, since the value is passed as is.
    /// </summary>
    internal enum FILE_INFO_BY_HANDLE_CLASS
    {
        FileBasicInfo = 0,
        FileStandardInfo = 1,
        FileNameInfo = 2,
        FileRenameInfo = 3,
        FileDispositionInfo = 4,
        FileAllocationInfo = 5,
        FileEndOfFileInfo = 6,
        FileStreamInfo = 7,
        FileCompressionInfo = 8,
        FileAttributeTagInfo = 9,
        FileIdBothDirectoryInfo = 10,
        FileIdBothDirectoryRestartInfo = 11,
        FileIoPriorityHintInfo = 12,
        FileRemoteProtocolInfo = 13,
        FileFullDirectoryInfo = 14,
        FileFullDirectoryRestartInfo = 15,
        FileStorageInfo = 16,
        FileAlignmentInfo = 17,
        FileIdInfo = 18,
        FileIdExtdDirectoryInfo = 19,
        FileIdExtdDirectoryRestartInfo = 20,
        MaximumFileInfoByHandlesClass = 21
    }

    /// <summary>
    /// BOOLEAN is one byte, hence U1. Two 8-byte integers, a uint and two bytes total 22, padded to
    /// 24 by the 8-byte alignment of LargeInteger.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct FILE_STANDARD_INFO
    {
        internal LargeInteger AllocationSize;
        internal LargeInteger EndOfFile;
        internal uint NumberOfLinks;
        [MarshalAs(UnmanagedType.U1)]
        internal bool DeletePending;
        [MarshalAs(UnmanagedType.U1)]
        internal bool Directory;
    }

    /// <summary>
    /// FindExInfoBasic leaves cAlternateFileName empty.
    /// </summary>
    internal enum FindexInfoLevels
    {
        FindExInfoStandard = 0,
        FindExInfoBasic = 1
    }

    internal enum FindexSearchOps
    {
        FindExSearchNameMatch = 0,
        FindExSearchLimitToDirectories = 1,
        FindExSearchLimitToDevices = 2
    }

    /// <summary>
    /// Only UniversalName matches the UNIVERSAL_NAME_INFO layout. RemoteName returns a larger
    /// structure.
    /// </summary>
    public enum InfoLevel
    {
        UniversalName = 1,
        RemoteName = 2
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct UNIVERSAL_NAME_INFO
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpUniversalName;
    }

    /// <summary>
    /// The size is (nFileSizeHigh &lt;&lt; 32) | nFileSizeLow: high 2 and low 5 give 8589934597.
    /// cFileName holds up to 260 characters and cAlternateFileName a 14-character short name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct Win32FindData
    {
        [MarshalAs(UnmanagedType.U4)]
        internal System.IO.FileAttributes dwFileAttributes;
        internal FILETIME ftCreationTime;
        internal FILETIME ftLastAccessTime;
        internal FILETIME ftLastWriteTime;
        internal uint nFileSizeHigh;
        internal uint nFileSizeLow;
        internal uint dwReserved0;
        internal uint dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        internal string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        internal string cAlternateFileName;
    }
}
