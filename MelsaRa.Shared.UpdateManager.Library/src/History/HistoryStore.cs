using System.Globalization;
using System.Text.Json;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using Log = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.UpdateManager.Library.History;

/// <summary>The operation history: one JSON file per target under the shared <c>History/</c> folder,
/// written atomically and capped to the newest entries. Reads and writes are serialized per target by an
/// in-process lock object and a cross-process <c>.lock</c> file; the file lock is taken with a bounded
/// retry, and a read that still cannot take it serves a lock-free snapshot instead of blocking. I/O
/// failures are logged and degrade to an empty or unavailable result.</summary>
internal sealed partial class HistoryStore
{
    internal const string FileExtension = ".json";
    internal const string LegacyImportMarkerFileName = "legacy-import.json";
    internal const string BatchLevelItem = "*";
    private const int LockAttempts = 10; // 10 × 100 ms ≈ 1 s: one read or one small write, bounded
    private static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(100);

    private readonly string _dataRoot;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, object>
        _keyLocks =
            new(StringComparer.Ordinal); // one in-process lock object per target key — its file
    // has its own cross-process .lock below.

    /// <summary>Test hook for trust fixtures; production callers leave it unset.</summary>
    private readonly string? _trustedBase;

    private readonly System.Nullable<bool> _protectionOverride;
    private readonly int _maxEntriesPerTarget;
    private readonly TimeProvider _time;

    // One availability result, decided once per lifetime: a later attempt only pays the cost
    // again while the folder has been unavailable.
    private bool _available;
    private readonly object _availabilityLock = new(); // serializes the availability attempts
    private bool _unavailableLogged;

    /// <param name="dataRoot">The base folder; the history lives in its <c>History/</c> subfolder.</param>
    /// <param name="maxEntriesPerTarget">Entries kept per target — the oldest are trimmed on write.</param>
    /// <param name="time">The clock for entry timestamps; defaults to <see cref="TimeProvider.System" />.</param>
    /// <param name="trustedBase">Test hook for trust fixtures; production callers leave it unset.</param>
    /// <param name="requireProtection">
    /// Test and reviewed-degraded-mode hook; <see langword="null" /> keeps fail-closed when
    /// ownership-equals-Administrators-only ACLs cannot be verified.
    /// </param>
    internal HistoryStore(string dataRoot, int maxEntriesPerTarget, TimeProvider? time = null,
        string? trustedBase = null, bool? requireProtection = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxEntriesPerTarget, 1);
        _dataRoot = Path.GetFullPath(dataRoot);
        _maxEntriesPerTarget = maxEntriesPerTarget;
        _time = time ?? TimeProvider.System;
        _trustedBase = trustedBase;
        _protectionOverride = requireProtection;
        Directory = DataDirectories.History(_dataRoot);
    }

    /// <summary>The <c>History/</c> directory; may not exist yet.</summary>
    internal string Directory { get; }

    /// <summary>The time source; exposed so the service grades entry age against the same clock the writes use.</summary>
    internal TimeProvider Time
    {
        get => _time;
    }

    /// <summary>
    /// Creates and trusts the folder on first use; once it succeeded this becomes a plain check. A
    /// failure is logged once and tried again on the next call.
    /// </summary>
    internal bool EnsureAvailable()
    {
        lock (_availabilityLock)
        {
            // Once this is true it stays true for the store's lifetime. Only a failed attempt is
            // repeated on the next call.
            if (_available)
            {
                return true;
            }

            _available = DataDirectories.TryEnsure(Directory, _dataRoot, _trustedBase, DataDirectories.RequiresProtection(_protectionOverride));
            if (!_available && !_unavailableLogged)
            {
                // The error is logged once per store, even though later failing attempts are
                // retried on each call.
                _unavailableLogged = true;
                Log.Internals.Log?.Error(
                    "The history folder {0} is not trusted; the history is disabled.", Directory);
            }

            return _available;
        }
    }

    /// <summary>
    /// The file path for a target key — the key is interpolated into paths, so it is validated
    /// <i>here</i>, the one place every path is built, not at any caller.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="targetKey" /> is not a valid key, or names the batch-import marker file.
    /// </exception>
    internal string GetFilePath(string targetKey)
    {
        // The marker file shares the folder and the extension, so a key equal to its base name
        // would read it as a history file and overwrite it.
        if (!TargetKeys.IsValidKey(targetKey) ||
            targetKey + FileExtension == LegacyImportMarkerFileName)
        {
            throw new ArgumentException("Not a target key.", nameof(targetKey));
        }

        return Path.Combine(Directory, targetKey + FileExtension);
    }

    /// <summary>
    /// Reads a target's history under its locks. When the file lock cannot be taken, a lock-free
    /// snapshot is returned; an unavailable folder or an I/O failure yields an empty
    /// <see cref="HistoryReadStatus.Unavailable" /> result.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="targetKey" /> is invalid.</exception>
    internal HistoryReadResult Read(string targetKey)
    {
        string file = GetFilePath(targetKey);
        if (!EnsureAvailable())
        {
            return new HistoryReadResult(
                Array.Empty<OperationHistoryEntry>(), HistoryReadStatus.Unavailable);
        }

        lock (GetKeyLock(targetKey))
        {
            using FileStream? fileLock = AcquireFileLock(file + ".lock");
            if (fileLock is null)
            {
                Log.Internals.Log?.Warning("History file {0} is locked; read without the lock.", file);
                // The lock-free read never moves or restores files, because that is only done
                // while holding the lock.
                return ReadUnlocked(file);
            }

            try
            {
                return ReadLocked(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Internals.Log?.Warning(ex, "History file {0} could not be read", file);
                return new HistoryReadResult(Array.Empty<OperationHistoryEntry>(),
                    HistoryReadStatus.Unavailable);
            }
        }
    }

    /// <summary>A read shaped for display: <paramref name="query" />'s filter applied newest-first,
    /// the shown batches' summaries, and the read's status and corrupt-file path — one disk read.</summary>
    internal HistoryView Query(string targetKey, HistoryQuery? query = null)
    {
        // Zero or a negative number is rejected, while a null MaxEntries means no cap.
        if (query?.MaxEntries is < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(query), query.MaxEntries,
                "MaxEntries must be at least 1.");
        }

        HistoryReadResult read = Read(targetKey);
        IReadOnlyList<OperationHistoryEntry> all = read.Entries;
        IEnumerable<(OperationHistoryEntry Entry, int Index)> matching = all
            .Select((entry, index) => (entry, index))
            .Where(item => Matches(item.entry, query))
            .OrderByDescending(item => item.entry.TimestampUtc)
            .ThenByDescending(item =>
                item.index); // equal timestamps keep the write order, so an undone group sorts together

        if (query?.MaxEntries is { } cap)
        {
            matching = matching.Take(cap);
        }

        OperationHistoryEntry[] shown = matching.Select(item => item.Entry).ToArray();
        return new HistoryView
        {
            Entries = shown,
            Batches = SummarizeBatches(all, shown),
            Status = read.Status,
            CorruptCopyPath = read.CorruptCopyPath
        };
    }

    /// <summary>Appends one entry to its target's history and caps it. False when the entry could not
    /// be recorded.</summary>
    internal bool Append(HistoryTargetRecord target, OperationHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return Append(target, [
            entry
        ]);
    }

    /// <summary>Appends entries to their target's history, recording the given target, and caps it. False
    /// when the entries could not be recorded.</summary>
    internal bool Append(HistoryTargetRecord target, IReadOnlyList<OperationHistoryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(entries);
        return Write(target, entries, (_, candidates) => (target, candidates)) is not null;
    }

    /// <summary>Re-reads the current document under the lock and appends only entries absent by stable
    /// EntryId, returning the number actually added, or null when nothing could be recorded.</summary>
    internal int? AppendNew(HistoryTargetRecord target,
        IReadOnlyList<OperationHistoryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(entries);
        return Write(target, entries, (current, candidates) =>
        {
            HashSet<Guid> known = [
                .. current.Entries.Select(entry => entry.EntryId)
            ];
            OperationHistoryEntry[]
                added = candidates.Where(entry => known.Add(entry.EntryId)).ToArray();
            // A persisted record with a key stays as it is; otherwise the caller's record is written.
            HistoryTargetRecord result = current.Target?.Key is { Length: > 0 } ? current.Target :
                target;
            return (result, added);
        });
    }

    /// <summary>The targets that have history, one summary per target key, newest entry first. An
    /// empty list also when the folder cannot be created or read.</summary>
    internal IReadOnlyList<HistoryTargetSummary> GetTargets()
    {
        if (!EnsureAvailable())
        {
            return [];
        }

        // Each target is one locked read.
        List<HistoryTargetSummary> summaries = [];
        foreach (string key in GetTargetKeys())
        {
            HistoryReadResult read = Read(key);
            summaries.Add(new HistoryTargetSummary
            {
                Key = key,
                Kind = read.Target?.Kind ?? read.Entries.LastOrDefault()?.TargetKind ??
                    UpdateTargetKind.Live,
                DisplayPath = read.Target?.DisplayPath ??
                              read.Entries.LastOrDefault()?.TargetDisplayPath ?? string.Empty,
                EntryCount = read.Entries.Count,
                LastEntryUtc = read.Entries.Count > 0
                    ? read.Entries.Max(entry => entry.TimestampUtc)
                    : null,
                Status = read.Status
            });
        }
        // Targets with no entries sort last; key order breaks ties.
        return summaries.OrderByDescending(target => target.LastEntryUtc ?? DateTimeOffset.MinValue)
            .ThenBy(target => target.Key, StringComparer.Ordinal).ToArray();
    }

    /// <summary>The target keys with history, sorted ordinally (case-sensitive). File names that are no
    /// valid key, and the import marker, are skipped; a folder that cannot be listed degrades to
    /// empty, logged.</summary>
    internal IReadOnlyList<string> GetTargetKeys()
    {
        if (!EnsureAvailable())
        {
            return [];
        }

        string[] files;
        try
        {
            files = System.IO.Directory.EnumerateFiles(Directory, "*" + FileExtension)
                .ToArray(); // the folder is small; realize the listing before the sort
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Internals.Log?.Warning(ex, "History folder {0} could not be listed", Directory);
            return [];
        }

        List<string> keys = [];
        foreach (string file in files)
        {
            string name = Path.GetFileName(file);
            string key = Path.GetFileNameWithoutExtension(file);
            // The pattern "*.json" can also match longer extensions on Windows, so the extension
            // is checked again here.
            if (!string.Equals(Path.GetExtension(file), FileExtension, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, LegacyImportMarkerFileName, StringComparison.OrdinalIgnoreCase) ||
                !TargetKeys.IsValidKey(key))
            {
                continue; // evacuated copies and foreign files are no targets
            }

            keys.Add(key);
        }

        keys.Sort(StringComparer.Ordinal);
        return keys;
    }

    /// <summary>
    /// Batch grouping for the shown entries: one operation's item rows, <see cref="BatchLevelItem" />
    /// rows excluded from the counts. A batch counts as rolled back when a revert batch naming it through
    /// RollbackOfBatchId has a successful item row; CanRollBack requires a successful, not yet rolled
    /// back, non-imported batch whose operation has an opposite.
    /// </summary>
    internal static IReadOnlyList<BatchSummary> SummarizeBatches(
        IReadOnlyList<OperationHistoryEntry> all, IReadOnlyList<OperationHistoryEntry> shown)
    {
        // The lookup is built from all entries, not just the shown ones, so a filtered view still
        // reports whole-batch counts and rollback state.
        ILookup<string, OperationHistoryEntry> byBatch = all.Where(entry => !string.IsNullOrEmpty(entry.BatchId))
            .ToLookup(entry => entry.BatchId, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, DateTimeOffset>
            rolledBackAt = new(StringComparer.OrdinalIgnoreCase);
        foreach (IGrouping<string, OperationHistoryEntry> batch in byBatch)
        {
            // A batch is treated as a revert when any of its rows names a RollbackOfBatchId; the
            // first non-empty one is used.
            string? reverted = batch.Select(entry => entry.RollbackOfBatchId).FirstOrDefault(id => !string.IsNullOrEmpty(id));
            if (reverted is null)
            {
                continue; // this batch is not itself a rollback
            }

            // A revert whose item rows all failed does not mark the original as rolled back. Its
            // batch-level "*" row is ignored here.
            if (batch.Any(entry => entry.Item != BatchLevelItem && IsSuccess(entry.Outcome)))
            {
                // The original's rolled-back time is the start of its earliest successful revert batch.
                DateTimeOffset when = batch.Min(entry => entry.TimestampUtc);
                // If several successful reverts name the same batch, the earliest start is kept.
                if (!rolledBackAt.TryGetValue(reverted, out DateTimeOffset existing) || when < existing)
                {
                    rolledBackAt[reverted] = when;
                }
            }
        }

        List<BatchSummary> summaries = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (OperationHistoryEntry entry in shown)
        {
            if (string.IsNullOrEmpty(entry.BatchId) || !seen.Add(entry.BatchId))
            {
                continue;
            }

            OperationHistoryEntry[] grouped = byBatch[entry.BatchId].ToArray();
            // The earliest row supplies the batch's operation, start time, host and operator.
            OperationHistoryEntry row = grouped.OrderBy(item => item.TimestampUtc).First();
            OperationHistoryEntry[] operationRows =
                grouped.Where(item => item.Item != BatchLevelItem).ToArray();
            int succeeded = operationRows.Count(item => IsSuccess(item.Outcome));
            bool rolledBack = rolledBackAt.TryGetValue(entry.BatchId, out DateTimeOffset undone);
            summaries.Add(new BatchSummary
            {
                BatchId = row.BatchId,
                Operation = row.Operation,
                StartedUtc = row.TimestampUtc,
                ItemCount = operationRows.Length,
                SucceededCount = succeeded,
                IsRolledBack = rolledBack,
                RolledBackUtc = rolledBack ? undone :
                    null,
                CanRollBack = !rolledBack && succeeded > 0 && HasOpposite(row.Operation) &&
                              !grouped.Any(item => item.Imported),
                Host = row.Host,
                Operator = row.Operator,
                RollbackOfBatchId = grouped.Select(item => item.RollbackOfBatchId)
                    .FirstOrDefault(id => !string.IsNullOrEmpty(id))
            });
        }

        // This orders by batch start, which can differ from the entry order when a batch started
        // before a newer shown entry.
        return summaries.OrderByDescending(summary => summary.StartedUtc).ToArray();
    }

    /// <summary>True for the operation types that have an opposite operation a rollback can run.</summary>
    internal static bool HasOpposite(OperationType operation) =>
        operation is OperationType.UpdateGpu or OperationType.UpdateDriver
            or OperationType.GpuAutoUpdate
            or OperationType.InstallProvisioned or OperationType.Sideload;

    /// <summary>True when the outcome means success — SucceededCount's rule over item rows.</summary>
    internal static bool IsSuccess(ItemOutcome outcome) =>
        outcome is ItemOutcome.Succeeded or ItemOutcome.RebootRequired;

    /// <summary>Writes <paramref name="file" /> through a process-exclusive temporary file, fully written
    /// and flushed to disk first — an abrupt crash can lose the whole write but never land half of
    /// one. If the file exists, <see cref="File.Replace(string, string, string, bool)" /> swaps it in and
    /// keeps the previous document as <c>.bak</c>; otherwise <see cref="File.Move(string,string)" /> is
    /// used. Each commit is a single call — either the previous or the new file, never a visible gap.</summary>
    /// <remarks>
    /// The callback fills the open stream of the temporary file before the replace.
    /// </remarks>
    internal static void WriteAtomically(string file, Action<Stream> write)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        ArgumentNullException.ThrowIfNull(write);
        string tempFile = file + ".tmp";
        using (FileStream stream = new(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            write(stream);
            // Flush(true) forces the bytes to disk before the rename, so a crash cannot leave a
            // renamed but empty file.
            stream.Flush(true);
        }

        if (File.Exists(file))
        {
            // .bak is the previous document, kept for one recovery.
            File.Replace(tempFile, file, file + ".bak", true);
        }
        else
        {
            File.Move(tempFile, file);
        }
    }

    /// <summary>Acquires a cross-process guard with exclusive <see cref="FileAccess.ReadWrite" />
    /// ShareNone sharing, or null. A contended lock is retried for ~1 s; when it still cannot be taken,
    /// the failure is logged and null returned, which callers treat as "someone else holds it".</summary>
    /// <remarks>
    /// The lock file is deleted when its handle is closed.
    /// </remarks>
    internal static FileStream? AcquireFileLock(string lockFile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lockFile);
        // Attempts 1 to 9 sleep and retry. The tenth failure falls through to the second catch,
        // which logs and returns null.
        for (int attempt = 1;; attempt++)
        {
            try
            {
                // DeleteOnClose removes the lock file when the last holder closes it, so no stale
                // lock file remains after a clean exit. FileShare.None is what makes the handle
                // exclusive across processes.
                return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) &&
                                       attempt < LockAttempts)
            {
                Thread.Sleep(LockRetryDelay);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Internals.Log?.Warning("Lock file {0} not available: {1}", lockFile, ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// One attempt under the file lock; null when dropped. <paramref name="merge" /> receives the
    /// current document, which may be from this process or another, and returns the target record to
    /// persist plus the entries to add. With no additions the file is not rewritten and 0 is returned.
    /// </summary>
    private int? Write(HistoryTargetRecord target, IReadOnlyList<OperationHistoryEntry> entries,
        Func<HistoryReadResult, IReadOnlyList<OperationHistoryEntry>, (HistoryTargetRecord Target, IReadOnlyList<OperationHistoryEntry> Added)> merge)
    {
        string file = GetFilePath(target.Key);
        // An empty batch returns 0 before the availability check, so it succeeds even when the
        // folder is unusable.
        if (entries.Count == 0)
        {
            return 0; // nothing to record
        }

        if (!EnsureAvailable())
        {
            return null;
        }

        lock (GetKeyLock(target.Key))
        {
            using FileStream? fileLock = AcquireFileLock(file + ".lock");
            if (fileLock is null)
            {
                Log.Internals.Log?.Warning(
                    "History file {0} stayed locked; {1} entry(ies) dropped.", file, entries.Count);
                return null;
            }

            try
            {
                // The document is re-read under the lock, so entries that another process wrote
                // since this caller last read are kept and not overwritten.
                HistoryReadResult current = ReadLocked(file);
                // Writing would turn a newer-schema document into this build's shape and lose
                // whatever that schema added.
                if (current.Status == HistoryReadStatus.NewerSchema)
                {
                    // Never overwrite a document of a newer schema.
                    Log.Internals.Log?.Warning(
                        "History file {0} has a newer schema; {1} entry(ies) not recorded.", file,
                        entries.Count);
                    return null;
                }

                (HistoryTargetRecord Target, IReadOnlyList<OperationHistoryEntry> Added) already = merge(current, entries);
                HistoryTargetRecord retainedTarget = already.Target;
                IReadOnlyList<OperationHistoryEntry> added = already.Added;
                // With no additions the file and its backup stay untouched.
                if (added.Count == 0)
                {
                    return 0; // already recorded by this process or another
                }

                List<OperationHistoryEntry> all = new(current.Entries.Count + added.Count);
                all.AddRange(current.Entries);
                all.AddRange(added);
                if (all.Count > _maxEntriesPerTarget)
                {
                    // The sort is stable, so entries with equal timestamps keep their write order.
                    // With a cap of 100, 98 stored entries and 5 new ones, the 3 oldest by
                    // timestamp are skipped.
                    all = all.OrderBy(entry => entry.TimestampUtc)
                        .Skip(all.Count - _maxEntriesPerTarget).ToList();
                }

                // The oldest entries beyond the cap have been trimmed.
                HistoryDocument document = new() { Target = retainedTarget, Entries = all };
                WriteAtomically(file,
                    stream => JsonSerializer.Serialize(stream, document,
                        HistoryJsonContext.Default.HistoryDocument));
                return added.Count;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                           JsonException or NotSupportedException)
            {
                Log.Internals.Log?.Warning(ex, "History file {0} could not be written; {1} entry(ies) dropped",
                    file, entries.Count);
                return null;
            }
        }
    }

    private static bool Matches(OperationHistoryEntry entry, HistoryQuery? query)
    {
        if (query is null)
        {
            return true;
        }

        if (query.Operation is { } operation && entry.Operation != operation)
        {
            return false;
        }

        if (query.Outcome is { } outcome && entry.Outcome != outcome)
        {
            return false;
        }

        if (query.FromUtc is { } from && entry.TimestampUtc < from)
        {
            return false;
        }

        if (query.ToUtc is { } to && entry.TimestampUtc > to)
        {
            return false;
        }

        // The query's BatchId is trimmed before the compare, and an empty one filters nothing.
        return string.IsNullOrEmpty(query.BatchId) ||
               string.Equals(entry.BatchId, query.BatchId.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // A missing file is restored from a readable .bak; an unreadable file is moved aside to a
    // corrupt copy and the .bak is tried in its place, otherwise the history starts empty.
    private HistoryReadResult ReadLocked(string file)
    {
        string backup = file + ".bak";
        if (!File.Exists(file))
        {
            // Only a backup of the current schema is used for restore.
            if (File.Exists(backup) &&
                TryParse(File.ReadAllBytes(backup), out HistoryDocument? restored, out _, out _) ==
                ParseResult.Current)
            {
                // overwrite is false. Under the file lock no other writer can create the file
                // between the existence check and this copy.
                File.Copy(backup, file, false);
                Log.Internals.Log?.Warning("History file {0} was missing; restored from its backup.", file);
                return new HistoryReadResult(restored!.Entries, HistoryReadStatus.RecoveredFromBackup,
                    Target: restored.Target);
            }

            // A missing file with no usable backup reads as an empty history with status Ok.
            return new HistoryReadResult(Array.Empty<OperationHistoryEntry>(), HistoryReadStatus.Ok);
        }

        byte[] content = File.ReadAllBytes(file);
        ParseResult result = TryParse(content, out HistoryDocument? document, out HistoryTargetRecord? newerTarget,
            out Exception? error);
        switch (result)
        {
            case ParseResult.Current: return new HistoryReadResult(document!.Entries, HistoryReadStatus.Ok, Target: document.Target);
            case ParseResult.Newer: return new HistoryReadResult(Array.Empty<OperationHistoryEntry>(), HistoryReadStatus.NewerSchema, Target: newerTarget);
        }

        string corrupt = GetCorruptCopyPath(file);
        // Moving the file aside, and not deleting it, keeps the bad bytes for inspection. The next
        // write then starts a fresh file instead of hitting the same parse error again.
        File.Move(file, corrupt); // an unreadable file must not fail every future read
        Log.Internals.Log?.Error(error ?? new InvalidDataException("Missing or invalid schema version."),
            "History file {0} is unreadable; kept as {1}", file, corrupt);
        if (File.Exists(backup) &&
            TryParse(File.ReadAllBytes(backup), out HistoryDocument? restoredFromBackup, out _, out _) ==
            ParseResult.Current)
        {
            // The backup is copied, not moved, so it survives as a fallback until the next write's
            // File.Replace puts a newer one in its place.
            File.Copy(backup, file, false);
            Log.Internals.Log?.Warning("History file {0} restored from its backup.", file);
            return new HistoryReadResult(restoredFromBackup!.Entries,
                HistoryReadStatus.RecoveredFromBackup, corrupt, restoredFromBackup.Target);
        }

        Log.Internals.Log?.Error(
            "History file {0} has no readable backup; the history starts empty.", file);
        return new HistoryReadResult(
            [], HistoryReadStatus.StartedEmpty, corrupt);
    }

    // The cross-process lock is bounded and drops instead of blocking the UI; only readable content
    // is returned. Existing unreadable bytes remain untouched until a caller holds the lock.
    private static HistoryReadResult ReadUnlocked(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                ParseResult result = TryParse(File.ReadAllBytes(file), out HistoryDocument? document, out HistoryTargetRecord? newerTarget, out _);
                switch (result)
                {
                    case ParseResult.Current: return new HistoryReadResult(document!.Entries, HistoryReadStatus.Ok, Target: document.Target);
                    case ParseResult.Newer: return new HistoryReadResult(Array.Empty<OperationHistoryEntry>(), HistoryReadStatus.NewerSchema, Target: newerTarget);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Internals.Log?.Warning(ex, "History file {0} could not be read", file);
        }

        return new HistoryReadResult(Array.Empty<OperationHistoryEntry>(), HistoryReadStatus.Ok);
    }

    private enum ParseResult
    {
        Current,
        Newer,
        // Missing schema, invalid JSON, or malformed current rows all keep the quarantine path.
        Corrupt
    }

    // Parse chain: schema probe → migrations → deserialize one fixed shape; every failure is Corrupt.
    private static ParseResult TryParse(byte[] content, out HistoryDocument? document, out HistoryTargetRecord? newerTarget, out Exception? error)
    {
        document = null;
        error = null;
        newerTarget = null;
        try
        {
            using JsonDocument source = JsonDocument.Parse(content);
            int? version = HistoryMigrations.GetSchemaVersion(source);
            // A newer schema is never quarantined. The bytes stay in place and only the target
            // record is peeked, so an older build cannot destroy data it cannot read.
            if (version is { } schema && HistoryMigrations.IsNewer(schema)) { newerTarget = PeekTarget(source.RootElement); return ParseResult.Newer; }
            if (version is not { } current || !HistoryMigrations.CanRead(current))
            {
                return ParseResult.Corrupt;
            }

            // Upgrade may hand back the same JsonDocument. Only a distinct instance is disposed
            // here; the source is disposed by its using declaration.
            JsonDocument upgraded = HistoryMigrations.Upgrade(source);
            try
            {
                document = upgraded.RootElement.Deserialize(HistoryJsonContext.Default.HistoryDocument);
            }
            finally
            {
                if (!ReferenceEquals(upgraded, source))
                {
                    upgraded.Dispose();
                }
            }

            if (document is null) { return ParseResult.Corrupt; }
            // Null rows are dropped and null strings and lists are filled in, so every caller can
            // read the entry fields without null checks.
            document.Entries = (document.Entries ?? [
            ]).Where(entry => entry is not null).Select(Normalize).ToList();
            document.Target ??= new HistoryTargetRecord();
            return ParseResult.Current;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException or InvalidOperationException) { error = ex; document = null; return ParseResult.Corrupt; }
    }

    // The preview reads the target of a newer-schema document; anything not shaped as expected
    // yields no target.
    private static HistoryTargetRecord? PeekTarget(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("target", out JsonElement target) || target.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string? key = ReadString(target, "key");
        string? kindName = ReadString(target, "kind");
        string? displayPath = ReadString(target, "displayPath");
        // An unknown or numeric kind falls back to the enum default.
        UpdateTargetKind kind = Enum.TryParse<UpdateTargetKind>(kindName, false, out UpdateTargetKind parsed) && Enum.IsDefined(parsed) ? parsed : default;
        return new HistoryTargetRecord { Key = key ?? string.Empty, Kind = kind, DisplayPath = displayPath ?? string.Empty };
    }

    // Null strings and lists of older or partial documents become empty ones.
    private static OperationHistoryEntry Normalize(OperationHistoryEntry entry) => entry.BatchId is not null && entry.TargetKey is not null && entry.TargetDisplayPath is not null && entry.Operator is not null && entry.Host is not null && entry.Item is not null && entry.AddedPackages is not null && entry.RemovedPackages is not null && entry.MessageArgs is not null ? entry : entry with
    {
        BatchId = entry.BatchId ?? string.Empty,
        TargetKey = entry.TargetKey ?? string.Empty,
        TargetDisplayPath = entry.TargetDisplayPath ?? string.Empty,
        Operator = entry.Operator ?? string.Empty,
        Host = entry.Host ?? string.Empty,
        Item = entry.Item ?? string.Empty,
        AddedPackages = entry.AddedPackages ?? [
        ],
        RemovedPackages = entry.RemovedPackages ?? [
        ],
        MessageArgs = entry.MessageArgs ?? [
        ]
    };

    private string GetCorruptCopyPath(string file)
    {
        string stamp = _time.GetLocalNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        string candidate = file + ".corrupt-" + stamp;
        // A second corruption in the same second gets "-2", then "-3", and so on, so an earlier
        // copy is never overwritten.
        for (int counter = 2; File.Exists(candidate); counter++)
        {
            candidate = file + ".corrupt-" + stamp + "-" + counter.ToString(CultureInfo.InvariantCulture);
        }

        return candidate;
    }

    /// <summary>
    /// Locks are kept per key for the store's lifetime and are never removed.
    /// </summary>
    private object GetKeyLock(string targetKey) => _keyLocks.GetOrAdd(targetKey, _ => new object());

    internal static string? ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }
}
