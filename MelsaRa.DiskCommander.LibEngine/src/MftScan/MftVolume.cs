/*
 * Opens an NTFS volume by its drive letter, asks the file system for its NTFS geometry, reads MFT
 * record 0 to turn the runs of its unnamed $DATA attribute into extents, and works out how many
 * MFT bytes are worth reading. Open is the only way to build an instance; any failure after the
 * handle is created disposes the handle and rethrows, so a returned volume owns the handle until
 * Dispose. ReadExact is the positional read shared with the scanner.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace MelsaRa.DiskCommander.LibEngine.MftScan;

/// <summary>
/// Das geöffnete Volume mit aufgelöster NTFS-Geometrie: Volume-Handle, aufgelöste
/// MFT-Extents, verlässliche MFT-Größe — alles, was der Scanner braucht, ohne selbst
/// P/Invoke zu kennen.
/// </summary>
/// <remarks>
/// <para>
/// Die Extents stammen aus dem MFT-Record 0 ($MFT) am Anfang des MFT: der Scanner
/// liest ihn von Hand und decodiert die Runs seines unbenannten $DATA-Attributs.
/// </para>
/// <para>
/// Die zu lesende Größe ist <c>NTFS_VOLUME_DATA_BUFFER.MftValidDataLength</c>,
/// gedeckelt auf den Umfang der Extents und abgerundet auf ganze Records.
/// </para>
/// </remarks>
internal sealed class MftVolume : IDisposable
{
    public SafeFileHandle Handle { get; }

    public MftInterop.NtfsVolumeData VolumeData { get; }

    public string RootPath { get; }

    public IReadOnlyList<MftExtent> MftExtents { get; }

    /// <summary>Gültige MFT-Bytes, gedeckelt auf den dekodierten Extent-Umfang.</summary>
    public long MftBytesToRead { get; }

    /// <summary>
    /// The geometry values arrive unsigned and are narrowed to int here, because the scanner sizes
    /// buffers and steps offsets with int.
    /// </summary>
    public int BytesPerCluster => (int)VolumeData.BytesPerCluster;

    public int BytesPerSector => (int)VolumeData.BytesPerSector;

    public int BytesPerRecord => (int)VolumeData.BytesPerFileRecordSegment;

    private MftVolume(
        SafeFileHandle handle,
        in MftInterop.NtfsVolumeData volumeData,
        string rootPath,
        List<MftExtent> extents,
        long mftBytesToRead)
    {
        Handle = handle;
        VolumeData = volumeData;
        RootPath = rootPath;
        MftExtents = extents;
        MftBytesToRead = mftBytesToRead;
    }

    /// <summary>
    /// Öffnet ein Volume für den MFT-Scan.
    /// </summary>
    /// <param name="volume">Laufwerkskennung, z. B. "C:", "E" oder "\\.\E:".</param>
    /// <exception cref="MftScanException">Nicht-NTFS, Rechte fehlen, MFT nicht lesbar.</exception>
    public static MftVolume Open(string volume)
    {
        var letter = NormalizeDriveLetter(volume);
        // For input "e" this gives the raw device path "\\.\E:" to open and the root path "E:\"
        // for paths and messages.
        string devicePath = @"\\.\" + letter + ":";
        string rootPath = letter + @":\";

        // Read, write and delete sharing let other processes keep using the volume while the scan
        // holds it open.
        var handle = MftInterop.CreateFileW(
            devicePath,
            MftInterop.GenericRead,
            MftInterop.FileShareRead | MftInterop.FileShareWrite | MftInterop.FileShareDelete,
            IntPtr.Zero,
            MftInterop.OpenExisting,
            0,
            IntPtr.Zero);

        // Access denied becomes AccessDenied, which usually means the process lacks administrator
        // rights; every other error is reported as VolumeNotFound.
        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw error == MftInterop.ErrorAccessDenied
                ? new MftScanException(MftScanErrorKind.AccessDenied,
                    $"Direct access to volume {rootPath} was denied. The MFT scan requires administrator privileges.",
                    new Win32Exception(error))
                : new MftScanException(MftScanErrorKind.VolumeNotFound,
                    $"Volume {rootPath} could not be opened.",
                    new Win32Exception(error));
        }

        try
        {
            // If the volume is not NTFS, this control code fails, so a false result is reported as
            // NotNtfs.
            if (!MftInterop.DeviceIoControl(
                    handle,
                    MftInterop.FsctlGetNtfsVolumeData,
                    IntPtr.Zero,
                    0,
                    out MftInterop.NtfsVolumeData volumeData,
                    (uint)Marshal.SizeOf<MftInterop.NtfsVolumeData>(),
                    out _,
                    IntPtr.Zero))
            {
                int error = Marshal.GetLastWin32Error();
                throw new MftScanException(MftScanErrorKind.NotNtfs,
                    $"Volume {rootPath} does not report NTFS volume data — the MFT scan supports NTFS volumes only.",
                    new Win32Exception(error));
            }

            // A zero here would break later arithmetic: the record size is the divisor at the
            // rounding step below and in the scanner's record count, and it sets the record buffer
            // length.
            if (volumeData.BytesPerFileRecordSegment == 0
                || volumeData.BytesPerCluster == 0
                || volumeData.BytesPerSector == 0)
            {
                throw new MftScanException(MftScanErrorKind.MftReadFailed,
                    $"Volume {rootPath} reported implausible NTFS geometry.");
            }

            var extents = ReadMftExtents(handle, volumeData, rootPath);

            // The summed cluster count gives the gross extent size, which is used only as an upper
            // cap.
            long totalClusters = 0;
            foreach (var extent in extents)
            {
                totalClusters += extent.ClusterCount;
            }

            // MftValidDataLength ist die Quelle der Wahrheit; die aus den Extents
            // folgende Bruttogröße dient nur dem Deckel.
            long mftBytes = Math.Min(volumeData.MftValidDataLength, totalClusters * volumeData.BytesPerCluster);
            // Rounds down to whole records, e.g. 10,000 valid bytes with 1,024-byte records
            // becomes 9,216, which is nine records.
            mftBytes -= mftBytes % volumeData.BytesPerFileRecordSegment;

            if (mftBytes <= 0)
            {
                throw new MftScanException(MftScanErrorKind.MftReadFailed,
                    $"The MFT of volume {rootPath} reports no readable data.");
            }

            return new MftVolume(handle, volumeData, rootPath, extents, mftBytes);
        }
        catch
        {
            // Until a volume object exists nothing else owns the handle, including when
            // ReadMftExtents throws.
            handle.Dispose();
            throw;
        }
    }

    private static List<MftExtent> ReadMftExtents(
        SafeFileHandle handle,
        in MftInterop.NtfsVolumeData volumeData,
        string rootPath)
    {
        var recordBuffer = new byte[(int)volumeData.BytesPerFileRecordSegment];
        // Record 0 sits at the MFT start cluster times the cluster size, e.g. LCN 786,432 × 4,096
        // = 3,221,225,472.
        long fileOffset = volumeData.MftStartLcn * volumeData.BytesPerCluster;

        ReadExact(handle, recordBuffer, fileOffset);

        var record = recordBuffer.AsSpan();
        // Fixups must be applied before any field is read; if they fail, the record cannot be
        // trusted and the scan stops.
        if (!MftRecordParser.ApplyFixups(record))
        {
            throw new MftScanException(MftScanErrorKind.MftReadFailed,
                $"The $MFT base record of volume {rootPath} is invalid.");
        }

        // The header gives the offset of the first attribute and the used size; an implausible
        // used size falls back to the whole record length.
        ushort firstOffset = MftRecordParser.ReadUInt16(record, 0x14);
        int used = (int)MftRecordParser.ReadUInt32(record, 0x18);
        if (used <= 0 || used > record.Length)
        {
            used = record.Length;
        }

        int position = firstOffset;
        // The walk stops once the position is below 0x2A or fewer than 16 bytes remain before the
        // used end.
        while (position >= 0x2A && position + 16 <= used)
        {
            uint type = MftRecordParser.ReadUInt32(record, position);
            // 0xFFFFFFFF is the NTFS end-of-attributes marker.
            if (type == 0xFFFFFFFF)
            {
                break;
            }

            int length = MftRecordParser.AttributeLength(record, position, used);
            // A zero length would never advance the position, so it ends the walk.
            if (length == 0)
            {
                break;
            }

            // In the attribute header, byte 8 is the non-resident flag and byte 9 is the name
            // length.
            bool nonResident = record[position + 8] != 0;
            byte nameLength = record[position + 9];

            if (type == 0x80 && nonResident && nameLength == 0) // $DATA, unbenannt
            {
                // Only a non-resident attribute has data runs; if decoding yields none, the walk
                // goes on to later attributes.
                var extents = MftRecordParser.DecodeDataRuns(record, position, length);
                if (extents.Count > 0)
                {
                    return extents;
                }
            }

            position += length;
        }

        throw new MftScanException(MftScanErrorKind.MftReadFailed,
            $"No $DATA runs found in the $MFT record of volume {rootPath}.");
    }

    /// <summary>Liest genau <paramref name="buffer"/>.Length Bytes bei Offset (synchron, positionsgleich).</summary>
    internal static void ReadExact(SafeFileHandle handle, Span<byte> buffer, long offset)
    {
        // Positionsbezogenes Lesen ohne Dateizeiger; Teil-Reads werden fortgesetzt.
        int totalRead = 0;
        while (totalRead < buffer.Length)
        {
            // RandomAccess.Read may return fewer bytes than asked, so the loop continues from the
            // new offset; a result of 0 means the volume ended early.
            int read = RandomAccess.Read(handle, buffer[totalRead..], offset + totalRead);
            if (read <= 0)
            {
                throw new MftScanException(MftScanErrorKind.MftReadFailed,
                    $"Unexpected end of volume while reading at offset {offset + totalRead}.");
            }

            totalRead += read;
        }
    }

    private static string NormalizeDriveLetter(string volume)
    {
        if (string.IsNullOrWhiteSpace(volume))
        {
            throw new MftScanException(MftScanErrorKind.VolumeNotFound, "No volume specified.");
        }

        string trimmed = volume.Trim();
        // Removing the device prefix lets "\\.\E:" reduce to the same letter as "E:".
        if (trimmed.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            trimmed = trimmed[4..];
        }

        if (trimmed.Length == 0 || !char.IsLetter(trimmed[0]))
        {
            throw new MftScanException(MftScanErrorKind.VolumeNotFound,
                $"'{volume}' is not a valid drive specification.");
        }

        // Only the first letter counts and it is upper-cased, so "c:\data" and "c" both yield "C".
        return char.ToUpperInvariant(trimmed[0]).ToString();
    }

    public void Dispose() => Handle.Dispose();
}
