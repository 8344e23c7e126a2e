using System.IO;

namespace MelsaRa.DiskStat.WinApp.Helpers;

/// <summary>
/// A quick look at a Windows executable (PE) file for an embedded Authenticode signature: the
/// certificate table of its optional header. Only files with one are given the full certificate
/// check.
/// </summary>
internal static class AuthenticodeHelper
{
    private const ushort Pe32Magic = 0x10b;
    private const ushort Pe32PlusMagic = 0x20b;
    private const int CertificateTableIndex = 4;

    /// <summary>
    /// True if the file is a PE image whose certificate table has an address and a size; false
    /// for any other file, a file that cannot be read, or an image without a signature.
    /// </summary>
    public static bool HasAuthenticodeSignature(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new BinaryReader(stream);

            if (stream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D) // "MZ"
                return false;

            stream.Position = 0x3C;
            int peOffset = reader.ReadInt32();
            if (peOffset <= 0 || peOffset > stream.Length - 24)
                return false;

            stream.Position = peOffset;
            if (reader.ReadUInt32() != 0x00004550) // "PE\0\0"
                return false;

            // The COFF header is 20 bytes; the optional header follows it.
            long optionalHeader = peOffset + 4 + 20;
            stream.Position = optionalHeader;
            ushort magic = reader.ReadUInt16();
            long dataDirectories = magic switch
            {
                Pe32Magic => optionalHeader + 96,
                Pe32PlusMagic => optionalHeader + 112,
                _ => -1,
            };
            if (dataDirectories < 0)
                return false;

            // NumberOfRvaAndSizes is the field just before the data directories.
            stream.Position = dataDirectories - 4;
            uint directoryCount = reader.ReadUInt32();
            if (directoryCount <= CertificateTableIndex)
                return false;

            stream.Position = dataDirectories + CertificateTableIndex * 8;
            if (stream.Position + 8 > stream.Length)
                return false;
            uint address = reader.ReadUInt32();
            uint size = reader.ReadUInt32();
            return address != 0 && size != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
