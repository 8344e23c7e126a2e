using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace MelsaRa.DiskCommander.LibEngine.MftScan;

/// <summary>
/// Die Win32-Aufrufe und Konstanten des MFT-Scans: das Volume-Handle und die
/// NTFS-Geometrie (FSCTL_GET_NTFS_VOLUME_DATA).
/// </summary>
internal static class MftInterop
{
    /// <summary>
    /// Flags for CreateFileW; the share values are separate bits and combine with OR.
    /// </summary>
    public const uint GenericRead = 0x80000000;

    public const uint FileShareRead = 0x00000001;
    public const uint FileShareWrite = 0x00000002;
    public const uint FileShareDelete = 0x00000004;

    public const uint OpenExisting = 3;

    /// <summary>
    /// ERROR_ACCESS_DENIED, as read back from the last Win32 error.
    /// </summary>
    public const int ErrorAccessDenied = 5;

    /// <summary>FILE_ATTRIBUTE_REPARSE_POINT.</summary>
    public const uint FileAttributeReparsePoint = 0x00000400;

    /// <summary>FSCTL_GET_NTFS_VOLUME_DATA.</summary>
    public const uint FsctlGetNtfsVolumeData = 0x00090064;

    /// <summary>NTFS_VOLUME_DATA_BUFFER.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NtfsVolumeData
    {
        /// <summary>
        /// Field order and widths must match NTFS_VOLUME_DATA_BUFFER, which DeviceIoControl fills
        /// in place; reordering any field shifts all later ones.
        /// </summary>
        public long VolumeSerialNumber;
        public long NumberSectors;
        public long TotalClusters;
        public long FreeClusters;
        public long TotalReserved;
        public uint BytesPerSector;
        public uint BytesPerCluster;
        public uint BytesPerFileRecordSegment;
        public uint ClustersPerFileRecordSegment;
        public long MftValidDataLength;
        public long MftStartLcn;
        public long Mft2StartLcn;
        public long MftZoneStart;
        public long MftZoneEnd;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    public static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    /// <summary>
    /// SetLastError keeps the Win32 error for Marshal.GetLastWin32Error; the out struct parameter
    /// ties this declaration to the volume-data control code.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        IntPtr lpInBuffer,
        uint nInBufferSize,
        out NtfsVolumeData lpOutBuffer,
        uint nOutBufferSize,
        out uint lpBytesReturned,
        IntPtr lpOverlapped);
}
