using System.Globalization;
using System.IO;
using System.Text;

namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

/// <summary>
/// Assembles a PDF file from numbered objects. Document structure: xref table, trailer
/// dictionary and startxref marker, so the result is a valid file every PDF reader accepts.
/// </summary>
internal sealed class PdfObjectWriter
{
    /// <summary>
    /// Index i holds object number i + 1; object 0 is the free entry Finish writes into the xref.
    /// </summary>
    private readonly List<byte[]> _objects = new();

    /// <summary>Reserves an object number to be referenced before its content exists.</summary>
    public int Reserve()
    {
        // Left null until Set; Finish writes a null object for a reservation that is never filled.
        _objects.Add(null!);
        return _objects.Count;
    }

    /// <summary>Adds a dictionary object and returns its 1-based number.</summary>
    public int Add(string dictionary)
    {
        _objects.Add(Encoding.ASCII.GetBytes(dictionary));
        return _objects.Count;
    }

    /// <summary>Fills in a previously reserved object.</summary>
    public void Set(int id, string dictionary) => _objects[id - 1] = Encoding.ASCII.GetBytes(dictionary);

    /// <summary>Adds a Flate-compressed stream object (page content, font program).</summary>
    public int AddStream(byte[] data, string extra)
    {
        byte[] payload = Compress(data);
        using var obj = new MemoryStream();
        byte[] dict = Encoding.ASCII.GetBytes(
            $"<< /Length {payload.Length} /Filter /FlateDecode{extra} >>\nstream\n");
        obj.Write(dict);
        obj.Write(payload);
        obj.Write(Encoding.ASCII.GetBytes("\nendstream"));
        _objects.Add(obj.ToArray());
        return _objects.Count;
    }

    private static byte[] Compress(byte[] data)
    {
        using var output = new MemoryStream();
        // ZLibStream adds the zlib header and checksum that FlateDecode expects; disposing it
        // flushes the last block before ToArray.
        using (var flate = new System.IO.Compression.ZLibStream(output, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            flate.Write(data);
        }
        return output.ToArray();
    }

    /// <summary>A UTF-16BE hex string, the way to write Unicode text into PDF.</summary>
    public static string TextString(string text)
    {
        var sb = new StringBuilder("<FEFF");
        foreach (char c in text)
        {
            // Each UTF-16 unit becomes four hex digits, so characters outside the BMP are written
            // as their surrogate pair.
            sb.Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
        }
        return sb.Append('>').ToString();
    }

    public byte[] Finish(int catalog, int info)
    {
        using var file = new MemoryStream();
        void Write(string text) => file.Write(Encoding.ASCII.GetBytes(text));

        Write("%PDF-1.7\n");
        file.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]); // binary marker
        var offsets = new List<long>();
        for (int i = 0; i < _objects.Count; i++)
        {
            offsets.Add(file.Position);
            Write($"{i + 1} 0 obj\n");
            file.Write(_objects[i] ?? Encoding.ASCII.GetBytes("null"));
            Write("\nendobj\n");
        }

        long xref = file.Position;
        Write($"xref\n0 {_objects.Count + 1}\n0000000000 65535 f\r\n");
        foreach (long offset in offsets)
        {
            // Each xref entry is exactly 20 bytes: ten-digit offset, space, five-digit generation,
            // space, type letter, CR LF.
            Write($"{offset.ToString("D10", CultureInfo.InvariantCulture)} 00000 n\r\n");
        }
        Write($"trailer\n<< /Size {_objects.Count + 1} /Root {catalog} 0 R /Info {info} 0 R >>\n");
        Write($"startxref\n{xref}\n%%EOF\n");
        return file.ToArray();
    }
}
