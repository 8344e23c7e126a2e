using System.Security.Cryptography;
using MelsaRa.DiskCommander.LibEngine.Checksum;

namespace MelsaRa.DiskCommander.LibEngine.Tests;

/// <summary>
/// Each test gets its own temp file, which Dispose deletes.
/// </summary>
public sealed class FileChecksumTests : IDisposable
{
    private readonly string _file = Path.GetTempFileName();

    public void Dispose() => File.Delete(_file);

    private static string Sha1(byte[] data) => Convert.ToHexString(SHA1.HashData(data));

    private static byte[] Content(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();

    [Fact]
    public void Chunk_HashesTheRecordedBytes_AndChangesWhenTheFileGrew()
    {
        byte[] data = Content(3000);
        File.WriteAllBytes(_file, data);

        // A chunk larger than the file reads the whole file, so BytesRead is the file length.
        var whole = new FileChecksum(_file, data.Length, 0, 1 << 20, readFromEnd: false);
        Assert.Equal(Sha1(data), whole.Hash);
        Assert.Equal(data.Length, whole.BytesRead);

        // Reading 1000 bytes from the end of a 3000-byte file starts at Index 2000.
        var tail = new FileChecksum(_file, data.Length, 0, 1000, readFromEnd: true);
        Assert.Equal(2000, tail.Index);
        Assert.Equal(Sha1(data[2000..]), tail.Hash);

        // Reading now takes in the 4 appended bytes, so the hash no longer matches.
        File.AppendAllText(_file, "more");
        Assert.NotEqual(whole.Hash, new FileChecksum(_file, data.Length, 0, 1 << 20, false).Hash);
    }

    [Fact]
    public void Samples_AreStableForTheSameFile_AndDetectAShrunkFile()
    {
        byte[] data = Content(100_000);
        File.WriteAllBytes(_file, data);

        // 4 samples of 512 bytes read 2048 bytes. The same inputs give the same hash, and a
        // different sample count gives a different one.
        FileChecksum first = FileChecksum.FromSamples(_file, data.Length, 4, 512);
        Assert.Equal(first.Hash, FileChecksum.FromSamples(_file, data.Length, 4, 512).Hash);
        Assert.Equal(4 * 512, first.BytesRead);
        Assert.NotEqual(first.Hash, FileChecksum.FromSamples(_file, data.Length, 8, 512).Hash);

        // The recorded length stays 100,000 while the file now has 60,000 bytes.
        File.WriteAllBytes(_file, data[..60_000]);
        Assert.NotEqual(first.Hash, FileChecksum.FromSamples(_file, data.Length, 4, 512).Hash);
    }

    [Fact]
    public void UnreadableFile_HasNoHash()
    {
        // A missing file gives a null hash and zero bytes read instead of throwing.
        var missing = new FileChecksum(_file + ".missing", 10, 0, 100, false);

        Assert.Null(missing.Hash);
        Assert.Equal(0, missing.BytesRead);
    }
}
