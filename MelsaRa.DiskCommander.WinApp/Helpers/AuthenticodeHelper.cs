using System;
using System.IO;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

/// <summary>Whether a program file carries an Authenticode signature, told from its PE header alone.</summary>
internal static class AuthenticodeHelper
{
    private const int SecurityDirectory = 4;

    /// <summary>True when the PE file has a non-empty certificate table; false for any other file.</summary>
    public static bool HasAuthenticodeSignature(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return HasAuthenticodeSignature(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    internal static bool HasAuthenticodeSignature(Stream stream)
    {
        using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        if (stream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D)   // "MZ"
            return false;
        stream.Position = 0x3C;
        uint peOffset = reader.ReadUInt32();
        if (peOffset + 24 > stream.Length)
            return false;
        stream.Position = peOffset;
        if (reader.ReadUInt32() != 0x00004550)   // "PE\0\0"
            return false;
        stream.Position = peOffset + 24;
        ushort magic = reader.ReadUInt16();
        // The data directories follow the optional header's fixed part: 96 bytes for PE32, 112 for PE32+.
        long directories = peOffset + 24 + (magic == 0x20B ? 112 : magic == 0x10B ? 96 : -1);
        if (directories < peOffset + 24 || directories + (SecurityDirectory + 1) * 8 > stream.Length)
            return false;
        stream.Position = directories + SecurityDirectory * 8;
        uint address = reader.ReadUInt32();
        uint size = reader.ReadUInt32();
        return address != 0 && size != 0;
    }
}
