using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskImage.EAL.Lib.Tests;

public sealed class VhdFooterTests : IDisposable
{
    private const long MiB = 1024 * 1024;
    /// <summary>
    /// The data sits well inside the 4 MiB disk, so the read-back checks bytes past the start of
    /// the disk.
    /// </summary>
    private const long DataOffset = 3 * MiB;
    /// <summary>
    /// The byte cast wraps the product, so the pattern differs from zero-filled space: 37 × 7 = 259
    /// becomes 3.
    /// </summary>
    private static readonly byte[] Data = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray();
    private readonly string _folder = Directory.CreateTempSubdirectory("eal-footer-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string CreateFixedVhd()
    {
        string path = Path.Combine(_folder, "fixed.vhd");
        // The handler is disposed on return, so the file is closed before the tests cut it, extend
        // it or reopen it.
        using var handler = new VirtualDiskHandler();
        handler.CreateDisk(path, 4 * MiB);
        handler.Disk!.Content.Position = DataOffset;
        handler.Disk.Content.Write(Data);
        return path;
    }

    /// <summary>
    /// A disk whose footer lost its last byte (the 511-byte footer of early Virtual PC) opens
    /// read-only through the normalized view, with its capacity and data.
    /// </summary>
    [Fact]
    public void ShortFooterIsNormalizedOnOpen()
    {
        string path = CreateFixedVhd();
        // Dropping the last byte leaves a 511-byte footer at the end of the file.
        using (var file = new FileStream(path, FileMode.Open))
            file.SetLength(file.Length - 1);

        using var handler = new VirtualDiskHandler();
        handler.Open(path, FileAccess.Read);

        Assert.Equal(DiskImageEAL.ImageFormat.VHDImage, handler.DiskFormat);
        Assert.True(handler.Disk!.Capacity >= 4 * MiB);
        var read = new byte[Data.Length];
        handler.Disk.Content.Position = DataOffset;
        handler.Disk.Content.ReadExactly(read);
        Assert.Equal(Data, read);
    }

    [Fact]
    public void FooterIsFoundBeforePaddingAndAnIntactFileIsLeftAlone()
    {
        string path = CreateFixedVhd();
        byte[] original = File.ReadAllBytes(path);

        // An intact file needs no view, so TryCreate returns null. With ownsInner false, the using
        // block stays the stream's owner.
        using (var intact = new FileStream(path, FileMode.Open, FileAccess.Read))
            Assert.Null(VhdFooterNormalizingStream.TryCreate(intact, ownsInner: false));

        // The 1000 zero bytes after the footer must be hidden by the view, which reports the
        // original length.
        using (var file = new FileStream(path, FileMode.Append))
            file.Write(new byte[1000]);
        // With ownsInner true, disposing the view also closes this FileStream, which has no other
        // owner.
        using var padded = VhdFooterNormalizingStream.TryCreate(new FileStream(path, FileMode.Open, FileAccess.Read), ownsInner: true);
        Assert.NotNull(padded);
        Assert.Equal(original.Length, padded.Length);
        var view = new byte[original.Length];
        padded.ReadExactly(view);
        Assert.Equal(original, view);
    }
}
