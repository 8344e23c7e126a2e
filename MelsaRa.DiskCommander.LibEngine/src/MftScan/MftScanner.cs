using System.Diagnostics;

namespace MelsaRa.DiskCommander.LibEngine.MftScan;

/// <summary>
/// Liest und parst den Master File Table eines NTFS-Laufwerks vollständig in den
/// Speicher.
/// </summary>
/// <remarks>
/// <para>
/// Ablauf: das Volume öffnen, die NTFS-Geometrie abfragen, die MFT-Extents aus dem
/// $MFT-Record lesen und anschließend den MFT-Bereich in 8-MB-Blöcken einlesen. Der
/// jeweils nächste Block wird im Hintergrund vorausgelesen, während der aktuelle
/// ausgewertet wird. Kein Pro-Datei-Syscall, keine .NET-Filesystem-Enumeration.
/// </para>
/// <para>
/// Der Scan ist abbrechbar: das Token wird zwischen den Blöcken geprüft; bricht es
/// im Lese- oder Auswertungsteil, entsteht <see cref="OperationCanceledException"/>,
/// kein halber Index.
/// </para>
/// </remarks>
public sealed class MftScanner
{
    /// <summary>Höchstzahl an MFT-Records, die der Index aufnimmt.</summary>
    public const long MaxRecords = 64_000_000;

    /// <summary>
    /// Größe eines einzeln gelesenen MFT-Blocks. Muss ein Vielfaches der
    /// Record-Größe sein.
    /// </summary>
    public int ChunkSizeBytes { get; init; } = 8 * 1024 * 1024;

    /// <summary>
    /// Liest den MFT des angegebenen Laufwerks und liefert den vollständigen Index.
    /// </summary>
    /// <param name="volume">
    /// Laufwerkskennung, z. B. <c>"C:"</c>, <c>"E"</c> oder <c>"\\.\E:"</c>.
    /// </param>
    /// <param name="cancellationToken">Kooperativer Abbruch zwischen den Blöcken.</param>
    /// <param name="progress">
    /// Fortschrittsmeldungen — nach jedem gelesenen Block.
    /// </param>
    /// <exception cref="MftScanException">Nicht-NTFS, keine Rechte, MFT-Lesefehler.</exception>
    /// <exception cref="OperationCanceledException">Abbruch per Token.</exception>
    public MftScanResult Scan(
        string volume,
        CancellationToken cancellationToken = default,
        IProgress<MftScanProgress>? progress = null)
    {
        var stopwatch = Stopwatch.StartNew();

        using var vol = MftVolume.Open(volume);

        int bytesPerRecord = vol.BytesPerRecord;
        long mftBytes = vol.MftBytesToRead;
        // Integer division drops a trailing partial record; Open already rounds mftBytes down to
        // whole records, so nothing is lost here.
        long recordCount = mftBytes / bytesPerRecord;
        if (recordCount > MaxRecords)
        {
            throw new MftScanException(MftScanErrorKind.TooManyRecords,
                $"The MFT of volume {volume} has {recordCount:N0} records, more than the " +
                $"index holds ({MaxRecords:N0}).");
        }

        // The builder is sized from recordCount, and records beyond that count are counted as
        // dropped and rejected after the loop.
        var builder = new MftEntryStoreBuilder(recordCount);
        var pendingExtensions = new List<PendingExtension>();

        var chunks = BuildChunks(vol, mftBytes);

        // Two buffers alternate by chunk parity: while one is parsed, the background task fills
        // the other, so a buffer is never read and written at once.
        var buffers = new[] { new byte[ChunkSizeBytes], new byte[ChunkSizeBytes] };
        Task? nextRead = null;

        ulong recordNumber = 0; // FRN = Recordnummer
        long bytesRead = 0;

        try
        {
            for (int index = 0; index < chunks.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var chunk = chunks[index];
                // Even chunks use buffer 0 and odd chunks buffer 1; the prefetch below always
                // targets the other one.
                byte[] buffer = buffers[index & 1];

                if (nextRead is null)
                {
                    // Only the first chunk is read synchronously; every later chunk was already
                    // started as the previous iteration's prefetch.
                    ReadChunkData(vol.Handle, chunk, buffer);
                }
                else
                {
                    // This waits for the prefetch into this buffer to finish, and rethrows its
                    // read error here.
                    nextRead.GetAwaiter().GetResult();
                    nextRead = null;
                }

                if (index + 1 < chunks.Count)
                {
                    var next = chunks[index + 1];
                    byte[] nextBuffer = buffers[(index + 1) & 1];
                    var handle = vol.Handle;
                    // The handle and the chunk are copied into locals so the lambda does not
                    // capture the loop variables.
                    nextRead = Task.Run(() => ReadChunkData(handle, next, nextBuffer));
                }

                // recordNumber advances for every slot, including skipped ones, so it stays equal
                // to the record's FRN across chunks. This holds only because chunk sizes are whole
                // multiples of the record size.
                for (int offset = 0; offset + bytesPerRecord <= chunk.Length;
                     offset += bytesPerRecord, recordNumber++)
                {
                    var record = buffer.AsSpan(offset, bytesPerRecord);
                    // If the fixups fail, the record is skipped but its FRN slot is still
                    // consumed.
                    if (!MftRecordParser.ApplyFixups(record))
                    {
                        continue; // defektes Record — überspringen, nicht abbrechen
                    }

                    MftRecordData parsed;
                    try
                    {
                        if (!MftRecordParser.TryParse(record, out parsed) || !parsed.InUse)
                        {
                            continue;
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        continue;
                    }

                    // A non-zero BaseFrn that differs from the own number marks an extension
                    // record. Its attributes belong to the base record, which may not have been
                    // read yet.
                    if (parsed.BaseFrn != 0 && parsed.BaseFrn != recordNumber)
                    {
                        // Attribut-Sibling einer Basis-FRN: Nachtrag, nach dem Einlesen.
                        if (parsed.HasData || parsed.HasFileName)
                        {
                            pendingExtensions.Add(new PendingExtension(
                                parsed.BaseFrn, parsed.HasData, parsed.DataSize,
                                parsed.DataAllocatedSize, parsed.HasFileName,
                                parsed.Name, parsed.ParentFrn, parsed.NameNamespace));
                        }

                        continue;
                    }

                    // Base records with no file name in their own slot are not indexed. Their name
                    // can still arrive through an extension, but only for entries already added.
                    if (!parsed.HasFileName || parsed.Name is null)
                    {
                        continue; // noch ohne Namen
                    }

                    builder.Add(recordNumber, parsed.ParentFrn, parsed.Name!,
                        parsed.NameNamespace, parsed.IsDirectory, parsed.Attributes,
                        parsed.CreationTimeFiletime, parsed.LastWriteTimeFiletime,
                        parsed.HasData ? parsed.DataSize : 0,
                        parsed.HasData ? parsed.DataAllocatedSize : 0);
                }

                // This advances by the bytes actually read, which can be less than ChunkSizeBytes
                // on the last chunk.
                bytesRead += chunk.Length;
                progress?.Report(new MftScanProgress(bytesRead, mftBytes, builder.Count));
            }
        }
        finally
        {
            // Auf Fehlerpfaden den laufenden Vorauslese-Task abwarten, damit er die
            // Puffer nicht mehr beschreibt.
            if (nextRead is not null)
            {
                try
                {
                    // Errors from an abandoned prefetch are swallowed so the exception that left
                    // the try block keeps propagating.
                    nextRead.GetAwaiter().GetResult();
                }
                catch
                {
                    // Original-Exception weiterreichen.
                }
            }
        }

        // Dropped records would leave the index incomplete, so the scan fails instead of returning
        // a partial result.
        if (builder.DroppedCount > 0)
        {
            throw new MftScanException(MftScanErrorKind.TooManyRecords,
                $"{builder.DroppedCount:N0} records of volume {volume} lie beyond the " +
                $"{recordCount:N0} the index was made for.");
        }

        // Nachträge überschreiben den Fallback-Stand der Basis-Records.
        foreach (var pending in pendingExtensions)
        {
            // Extensions are applied in the order they were found; for the same base record, a
            // later one overrides an earlier one.
            if (pending.HasData)
            {
                builder.ApplyDataFromExtension(pending.BaseFrn, pending.Size, pending.AllocatedSize);
            }

            if (pending.HasFileName && pending.Name is not null)
            {
                builder.ApplyNameFromExtension(
                    pending.BaseFrn, pending.Name, pending.ParentFrn, pending.NameNamespace);
            }
        }

        // The reported elapsed time excludes building the store and computing the totals.
        stopwatch.Stop();

        var store = builder.Build();
        var result = new MftScanResult(vol.RootPath, store)
        {
            Elapsed = stopwatch.Elapsed,
            MftBytesRead = bytesRead,
            RecordsProcessed = (long)recordNumber,
        };
        // Totals are computed eagerly, which also builds the metafile bit set before the result is
        // handed out.
        result.ComputeTotals();
        return result;
    }

    /// <summary>
    /// Zerlegt den MFT-Bereich in Blöcke von <see cref="ChunkSizeBytes"/> entlang der
    /// Extents — ein Block kann aus mehreren Segmenten bestehen.
    /// </summary>
    private List<ReadChunk> BuildChunks(MftVolume vol, long totalBytes)
    {
        // A chunk must hold whole records, or records would straddle chunks and the FRN numbering
        // would shift.
        if (ChunkSizeBytes < vol.BytesPerRecord || ChunkSizeBytes % vol.BytesPerRecord != 0)
        {
            throw new MftScanException(MftScanErrorKind.Unknown,
                $"{nameof(ChunkSizeBytes)} ({ChunkSizeBytes}) must be a multiple of the " +
                $"record size ({vol.BytesPerRecord}).");
        }

        var chunks = new List<ReadChunk>();
        var current = new ReadChunk();
        long remaining = totalBytes;

        foreach (var extent in vol.MftExtents)
        {
            // Extents give cluster numbers; multiplying by the cluster size yields byte offsets on
            // the volume device.
            long fileOffset = extent.Lcn * vol.BytesPerCluster;
            long extentBytes = extent.ClusterCount * vol.BytesPerCluster;

            while (extentBytes > 0 && remaining > 0)
            {
                // This takes the smallest of what is left in the extent, what is left of the MFT,
                // and the room left in the chunk. For example, with 4 MB left in the chunk and a
                // 10 MB extent, 4 MB is taken and the chunk is closed.
                int take = (int)Math.Min(Math.Min(extentBytes, remaining), ChunkSizeBytes - current.Length);
                current.Segments.Add((fileOffset, take));
                current.Length += take;

                fileOffset += take;
                extentBytes -= take;
                remaining -= take;

                // A chunk is closed only when full, so one chunk can span the end of one extent
                // and the start of the next.
                if (current.Length == ChunkSizeBytes)
                {
                    chunks.Add(current);
                    current = new ReadChunk();
                }
            }

            if (remaining <= 0)
            {
                break;
            }
        }

        // The final, shorter chunk still holds whole records, because totalBytes is a multiple of
        // the record size.
        if (current.Length > 0)
        {
            chunks.Add(current);
        }

        return chunks;
    }

    /// <summary>Liest die (ggf. zerstückelten) Segmente eines Chunks synchron in den Puffer.</summary>
    private static void ReadChunkData(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        ReadChunk chunk,
        byte[] buffer)
    {
        int written = 0;
        foreach (var (fileOffset, length) in chunk.Segments)
        {
            // Segments are packed back to back into the buffer, so the MFT appears contiguous even
            // when its extents are scattered.
            MftVolume.ReadExact(handle, buffer.AsSpan(written, length), fileOffset);
            written += length;
        }
    }

    /// <summary>
    /// Nachtrag zum Attribut-Sibling einer Basis-FRN. Extension-Records können hinter
    /// ihrem Basis-Record liegen — deshalb erst nach dem Einlesen angewendet.
    /// </summary>
    private readonly record struct PendingExtension(
        ulong BaseFrn,
        bool HasData,
        long Size,
        long AllocatedSize,
        bool HasFileName,
        string? Name,
        ulong ParentFrn,
        byte NameNamespace);

    /// <summary>Eine Gruppe von 1..n Segmenten, die zusammen einen Puffer füllen.</summary>
    private sealed class ReadChunk
    {
        public List<(long FileOffset, int Length)> Segments { get; } = new();

        public int Length;
    }
}
