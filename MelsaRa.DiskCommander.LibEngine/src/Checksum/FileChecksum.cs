using System.Buffers;
using System.IO;
using System.Security.Cryptography;

namespace MelsaRa.DiskCommander.LibEngine.Checksum
{
    /// <summary>
    /// A file fingerprint built from sampled chunks. Equality must guarantee
    /// same content, so the sample count and length determine the stored
    /// hash string: every checksum serialized in a session file stays
    /// comparable only to fingerprints produced with the same SampleCount and
    /// SampleLength.
    /// </summary>
    [Serializable]
    public class FileChecksum
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Filename { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public long Size { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public string Hash { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public long Index { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public long ChunkLength { get; set; }

        /// <summary>
        /// Not marked as an XML attribute, so it is written as a child element; it holds how many
        /// bytes were actually hashed.
        /// </summary>
        public long BytesRead { get; set; }

        public FileChecksum(string filename, long size, long index, long chunkLength, bool readFromEnd)
        {
            Filename = filename;
            Size = size;

            // With readFromEnd the given index is ignored and replaced by the start of the last
            // chunk. Example: size 1000 and chunkLength 256 give index 744. Files shorter than one
            // chunk start at 0.
            if (readFromEnd)
            {
                // You want the last block → force index to end of file
                index = size - chunkLength;
                if (index < 0)
                {
                    index = 0;
                }
            }

            Index = index;
            ChunkLength = chunkLength;

            ( Hash, BytesRead ) = GetFastFileFingerPrint(filename, size, index, chunkLength);
        }

        /// <summary>
        /// Used only for sampled fingerprints. Index is fixed at 0 and ChunkLength holds the total
        /// sampled length, not the length of a single read.
        /// </summary>
        private FileChecksum(string filename, long size, long chunkLength, (string Hash, long BytesRead) result)
        {
            Filename = filename;
            Size = size;
            Index = 0;
            ChunkLength = chunkLength;

            ( Hash, BytesRead ) = result;
        }

        /// <summary>
        /// Builds a fingerprint from <paramref name="sampleCount"/> chunks of
        /// <paramref name="sampleLength"/> bytes spread evenly across the file
        /// (first sample at index 0, last sample ending at EOF), hashed in one
        /// pass through a shared <see cref="IncrementalHash"/>. Because the
        /// offsets depend only on the file size, the same file always yields
        /// the same checksum regardless of when it was created or refreshed.
        ///
        /// Both constants are part of the comparison contract: checksums built
        /// with different SampleCount or SampleLength are different strings,
        /// so the engine cannot prove them equal and treats them as
        /// non-comparable instead of producing a false match. Files smaller than
        /// the total sampled data are hashed in full.
        /// </summary>
        public static FileChecksum FromSamples(string filename, long size, int sampleCount, int sampleLength)
        {
            // Multiplied in long so large samples cannot overflow int. Example: 8 samples of 4096
            // bytes give 32768.
            long chunkLength = (long)sampleCount * sampleLength;

            // With fewer than two samples the offset formula would divide by zero. Files no larger
            // than the total sample size are read from start to end in one pass instead.
            if (sampleCount < 2 || size <= chunkLength)
            {
                return new FileChecksum(filename, size, 0, chunkLength, false);
            }

            ( string Hash, long BytesRead )
                result = GetSampledFingerPrint(filename, size, sampleCount, sampleLength);

            return new FileChecksum(filename, size, chunkLength, result);
        }

        private static (string Hash, long BytesRead) GetSampledFingerPrint(string filename, long size,
                int sampleCount, int sampleLength)
        {
            try
            {
                using var handle = File.OpenHandle(filename, FileMode.Open, FileAccess.Read, FileShare.Read,
                    FileOptions.RandomAccess);
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);

                // One extra byte is rented for the longer final read.
                byte[] chunk = ArrayPool<byte>.Shared.Rent(sampleLength + 1);

                try
                {
                    long bytesRead = 0;

                    for (int i = 0; i < sampleCount; i++)
                    {
                        // Spreads the sample starts evenly from 0 to size - sampleLength. Example:
                        // size 10000, sampleLength 1000, 4 samples give offsets 0, 3000, 6000 and
                        // 9000.
                        long offset = (size - sampleLength) * i / (sampleCount - 1);
                        // The last sample reads one extra byte: reaching end-of-data
                        // exactly (full read) means "the file keeps growing", which
                        // legitimately changes the checksum. End-of-file being hit
                        // short means "the file shrank", which must not match.
                        int count = i == sampleCount - 1 ? sampleLength + 1 : sampleLength;
                        int got = 0;

                        while (got < count)
                        {
                            int n = RandomAccess.Read(handle, chunk.AsSpan(got, count - got), offset + got);

                            if (n == 0)
                            {
                                break;
                            }

                            got += n;

                            // Stops once the read position reaches the recorded size, so the hash
                            // covers the recorded length. A file that has grown since yields no
                            // extra byte.
                            if (offset + got == size && got < count)
                            {
                                break;
                            }
                        }

                        hasher.AppendData(chunk, 0, got);
                        bytesRead += got;

                        // A short read means the file ended early. The remaining samples are
                        // skipped, which gives a different hash than the full file would.
                        if (got < sampleLength) // End of file
                        {
                            break;
                        }
                    }

                    return (Convert.ToHexString(hasher.GetHashAndReset()), bytesRead);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(chunk);
                }
            }
            catch
            {
                // Any I/O or access error gives a null Hash and 0 bytes read, and callers must
                // treat that as "no fingerprint". The rented buffer is still returned by the
                // finally block.
                return (null, 0L);
            }
        }

        /// <summary>
        /// Creates a fingerprint from a chunk of the file starting at <paramref name="index"/> using SHA1.
        /// chunkLength limits performance. We don't need to read the whole file we need uniqueness.
        /// </summary>
        private static (string Hash, long BytesRead) GetFastFileFingerPrint(string filename, long size, long index, long chunkLength)
        {
            try
            {
                using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, 0, FileOptions.SequentialScan))
                {
                    fileStream.Position = index;

                    using (IncrementalHash alg = IncrementalHash.CreateHash(HashAlgorithmName.SHA1))
                    {
                        byte[] buffer = ArrayPool<byte>.Shared.Rent(256 * 1024);

                        long bytesRemaining = Math.Max(0L, size - index);
                        // When the chunk reaches past the data, one byte beyond the remaining
                        // length is requested, so growth past the recorded size can still be read.
                        long bytesToRead = chunkLength < bytesRemaining ? chunkLength : bytesRemaining + 1;
                        int size2buffer ;
                        long bytesRead = 0;

                        try
                        {
                            while (bytesToRead > 0 && (size2buffer = fileStream.Read(buffer, 0, (int)Math.Min(buffer.Length, bytesToRead))) > 0)
                            {
                                alg.AppendData(buffer, 0, size2buffer);
                                bytesToRead -= size2buffer;
                                bytesRead += size2buffer;

                                // Stops when exactly the recorded remainder has been read and only
                                // the probe byte is left, so a file of unchanged size hashes its
                                // exact contents.
                                if (bytesRead == bytesRemaining && bytesToRead == 1 )
                                {
                                    break;
                                }
                            }

                            return (Convert.ToHexString(alg.GetHashAndReset()), bytesRead);
                        }
                        finally
                        {
                            ArrayPool<byte>.Shared.Return(buffer);
                        }
                    }
                }
            }
            catch
            {
                return (null, 0L);
            }
        }
    }
}
