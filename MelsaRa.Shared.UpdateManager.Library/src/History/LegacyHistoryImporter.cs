using System.Security.Principal;
using System.Text;
using System.Text.Json;

using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.History;

/// <summary>
/// Imports the operation journal of UpdateRemover 1.x into the journal of this version: every
/// <c>*_history.json</c> in the legacy history folder. Imports are <b>incremental</b>: a file already
/// carried over unchanged is skipped, and every entry gets a deterministic GUID hashed from file,
/// record position and raw record text. A <c>legacy-import.json</c> marker next to the journal records
/// the imported files; a lock on it keeps two processes from importing at once.
/// </summary>
internal sealed partial class LegacyHistoryImporter
{
    /// <summary>The host name of version 1.x, marking an entry imported from it.</summary>
    internal const string LegacyHost = "WinApp";

    /// <summary>Version 1.x tagged the own job on the live system with this display name.</summary>
    private const string LiveDisplayName = "Live System";

    private const string FilePattern = "*_history.json";

    /// <summary>Mixed into the entry GUID so the imported IDs cannot clash with a native entry.</summary>
    private const string EntryIdPrefix = "ooum-legacy-history|";

    private readonly HistoryStore _store;
    private readonly ISystemEnvironment _environment;
    private readonly string _userSid;
    private readonly Dictionary<string, string?> _volumeIds = new(StringComparer.OrdinalIgnoreCase);

    internal LegacyHistoryImporter(HistoryStore store, ISystemEnvironment environment, string? userSid = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        // The SID scopes the marker records, so each user's imports are tracked apart from those
        // of other users in the same marker file.
        _userSid = string.IsNullOrWhiteSpace(userSid) ? GetProcessUserSid(environment) : userSid.Trim();
    }

    /// <summary>
    /// Carries over every version 1.x record not imported yet; returns the number of new entries.
    /// Files already carried over unchanged are skipped.
    /// </summary>
    internal int Import()
    {
        var sourceDirectory = _environment.LegacyHistoryDirectory;
        if (string.IsNullOrWhiteSpace(sourceDirectory) || !Directory.Exists(sourceDirectory))
        {
            Internals.Log?.Debug("No Fabrikam UpdateRemover 1.x history to import.");
            return 0;
        }
        if (!_store.EnsureAvailable())
            return 0;

        string[] files;
        try
        {
            // The extra suffix check keeps only names that really end in _history.json. Sorting
            // makes the import order the same on every run.
            files = Directory.EnumerateFiles(sourceDirectory, FilePattern)
                .Where(file => file.EndsWith("_history.json", StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Internals.Log?.Warning(exception, "The Fabrikam UpdateRemover 1.x history folder {0} could not be listed", sourceDirectory);
            return 0;
        }
        if (files.Length == 0)
            return 0;

        var markerFile = Path.Combine(_store.Directory, "legacy-import.json");
        // The lock is held across reading, updating and writing the marker, so a second process
        // cannot overwrite the first one's records. When the lock is not free, nothing is imported
        // in this run.
        using var lockStream = HistoryStore.AcquireFileLock(markerFile + ".lock");
        if (lockStream is null)
        {
            Internals.Log?.Warning("The legacy history import is locked by another process; skipped this time.");
            return 0;
        }

        // The marker is read only after the lock is taken, so it reflects whatever the previous
        // holder wrote.
        var marker = ReadMarker(markerFile);
        var imported = 0;
        var filesWithNewEntries = 0;
        foreach (var file in files)
        {
            var count = ImportFile(file, marker, markerFile);
            // A null count means the file was unreadable or already imported, so it adds nothing
            // and is not counted as a file with new entries.
            if (count is not { } added)
                continue;
            imported += added;
            filesWithNewEntries++;
        }
        if (filesWithNewEntries > 0)
            Internals.Log?.Info($"Legacy history import: {imported} entr{(imported == 1 ? "y" : "ies")} from {filesWithNewEntries} Fabrikam UpdateRemover 1.x file(s).");
        return imported;
    }

    private int? ImportFile(string file, LegacyImportMarker marker, string markerFile)
    {
        string fullPath;
        byte[] content;
        try
        {
            fullPath = Path.GetFullPath(file);
            content = File.ReadAllBytes(fullPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            Internals.Log?.Warning(exception, "The Fabrikam UpdateRemover 1.x history file {0} could not be read", file);
            return null;
        }
        var sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(content));
        // A file counts as done only when the same user, the same full path and the same content
        // hash all match; any change to the file's bytes imports it again, and AppendNew is relied
        // on to drop the entries whose IDs already exist.
        if (marker.Imports.Any(record => IsSameFile(record, fullPath) && string.Equals(record.Sha256, sha256, StringComparison.OrdinalIgnoreCase)))
            return null; // Already carried over unchanged.

        var entries = Parse(fullPath, content);
        var imported = 0;
        var complete = true;
        if (entries is not null)
        {
            // Entries are written per target, so one target record is built for each group. Its
            // values come from the group's first entry, since every entry with the same key maps
            // to the same target.
            foreach (var batch in entries.GroupBy(entry => entry.TargetKey, StringComparer.Ordinal))
            {
                var first = batch.First();
                var record = new HistoryTargetRecord
                {
                    Key = first.TargetKey,
                    Kind = first.TargetKind,
                    DisplayPath = first.TargetDisplayPath,
                    VolumeId = first.TargetKind == UpdateTargetKind.OfflineWindows ? GetCachedVolumeId(first.TargetDisplayPath) : null
                };
                // A null result means this target's entries could not be written. The rest of the
                // file is still processed, but the file is not noted, so the next run tries it
                // again.
                if (_store.AppendNew(record, batch.ToArray()) is { } added)
                    imported += added;
                else
                    complete = false;
            }
        }
        // A file that could not be parsed still counts as complete with no entries and is marked
        // Skipped, so it is not parsed again until its content changes.
        if (complete)
        {
            // Only a complete carry-over is noted; an unwritable record retries next time.
            marker.Imports.RemoveAll(record => IsSameFile(record, fullPath));
            marker.Imports.Add(new LegacyImportRecord
            {
                Sid = _userSid,
                File = fullPath,
                Sha256 = sha256,
                ImportedUtc = _store.Time.GetUtcNow(),
                EntryCount = imported,
                Skipped = entries is null
            });
            WriteMarker(markerFile, marker);
        }
        Internals.Log?.Info($"Legacy history file {fullPath}: {(entries is null ? "skipped" : imported + " entr" + (imported == 1 ? "y" : "ies") + " imported")}.");
        return imported;
    }

    /// <summary>Reads a version 1.x journal; a damaged file is warned about and skipped.</summary>
    private IReadOnlyList<OperationHistoryEntry>? Parse(string fullPath, byte[] content)
    {
        // A leading UTF-8 preamble is stripped before parsing.
        var memory = content.AsMemory();
        // JsonDocument does not accept a leading byte order mark, so it is removed first.
        if (memory.Span.StartsWith(Encoding.UTF8.Preamble))
            memory = memory[Encoding.UTF8.Preamble.Length..];
        JsonDocument document;
        try { document = JsonDocument.Parse(memory, default(JsonDocumentOptions)); }
        catch (JsonException exception)
        {
            Internals.Log?.Warning("The Fabrikam UpdateRemover 1.x history file {0} is no valid JSON (raw control characters of the 1.x writer?) and is skipped: {1}", fullPath, exception.Message);
            return null;
        }
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                Internals.Log?.Warning("The Fabrikam UpdateRemover 1.x history file {0} holds no list of entries and is skipped.", fullPath);
                return null;
            }
            var entries = new List<OperationHistoryEntry>();
            var index = 0;
            var skipped = 0;
            foreach (var element in document.RootElement.EnumerateArray())
            {
                // A non-object record counts as skipped but still takes up an index, so the IDs of
                // later records do not shift.
                var entry = element.ValueKind == JsonValueKind.Object ? ToEntry(fullPath, index, element) : null;
                if (entry is not null)
                    entries.Add(entry);
                else
                    skipped++; // An object without a readable timestamp and non-object records
                // The position in the file is counted for both cases, so entry IDs stay reproducible.
                index++;
            }
            if (skipped > 0)
                Internals.Log?.Warning("The Fabrikam UpdateRemover 1.x history file {0}: {1} record(s) without a readable timestamp or not an object were not imported.", fullPath, skipped);
            return entries;
        }
    }

    private OperationHistoryEntry? ToEntry(string fullPath, int index, JsonElement record)
    {
        // For duplicate keys the last occurrence wins.
        var fields = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in record.EnumerateObject())
            fields[property.Name] = property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString(),
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => property.Value.GetRawText() // Other value kinds are kept as raw JSON text.
            };
        string? Field(string name)
            => fields.TryGetValue(name, out var value) ? value : null;

        // A record without a readable timestamp is not imported.
        if (!DateTimeOffset.TryParse(Field("Timestamp"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var timestamp))
            return null;

        var entryId = DeriveEntryId(fullPath, index, record.GetRawText());
        var (key, kind, displayPath) = MapTarget(Field("TargetPath"), Field("TargetDisplayName"));
        var package = Field("PackageName")?.Trim() ?? string.Empty;
        return new OperationHistoryEntry
        {
            EntryId = entryId,
            BatchId = MapBatchId(Field("BatchId"), entryId),
            TimestampUtc = timestamp.ToUniversalTime(),
            Operation = MapOperation(Field("OperationType")),
            Outcome = MapOutcome(Field("Result")),
            TargetKey = key,
            TargetKind = kind,
            TargetDisplayPath = displayPath,
            Operator = Field("Operator")?.Trim() ?? string.Empty,
            Host = LegacyHost,
            Item = package,
            // The article is derived from the package name.
            KbArticleId = KbArticle.FindAll(package).FirstOrDefault(),
            Detail = string.IsNullOrWhiteSpace(Field("Message")) ? null : Field("Message"),
            Imported = true
        };
    }

    /// <summary>
    /// Maps the legacy target: an empty path or the display name <see cref="LiveDisplayName"/> (matched
    /// case-sensitively) means the live system; a drive root is an offline Windows installation tied to
    /// its volume; any other path is an image file or a directory.
    /// </summary>
    private (string Key, UpdateTargetKind Kind, string DisplayPath) MapTarget(string? targetPath, string? targetDisplayName)
    {
        var path = targetPath?.Trim() ?? string.Empty;
        // An empty path counts as the live system regardless of the display name.
        if (path.Length == 0 || string.Equals(targetDisplayName?.Trim(), LiveDisplayName, StringComparison.Ordinal))
            return (UpdateTarget.Live.Key, UpdateTargetKind.Live, UpdateTarget.Live.DisplayPath);
        if (DriveRootRegex().IsMatch(path))
        {
            // Both "c:" and "c:\" map to the same root "C:\", so they share one key and one volume
            // lookup.
            var root = char.ToUpperInvariant(path[0]) + @":\";
            return (TargetKeys.ForOfflineWindows(root, GetCachedVolumeId(root)), UpdateTargetKind.OfflineWindows, root);
        }
        // A path with an unrecognized image type is taken to be a directory; any recognized image
        // type is recorded as Wim.
        var kind = TargetKeys.GetImageFileType(path) == ImageFileType.Unknown ? UpdateTargetKind.Directory : UpdateTargetKind.Wim;
        return (TargetKeys.ForLegacyPath(path), kind, path);
    }

    /// <summary>The volume ID of a drive root is looked up once per import run and cached.</summary>
    private string? GetCachedVolumeId(string root)
    {
        // Anything that is not a drive root has no volume ID and is not looked up.
        if (!DriveRootRegex().IsMatch(root))
            return null;
        if (!_volumeIds.TryGetValue(root, out var volumeId))
        {
            try
            {
                volumeId = TargetKeys.NormalizeVolumeId(_environment.GetVolumeId(root));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Internals.Log?.Debug("The volume GUID of {0} is not available: {1}", root, exception.Message);
                volumeId = null;
            }
            // A failed lookup is cached as null too, so a drive is queried at most once per
            // importer instance.
            _volumeIds[root] = volumeId;
        }
        return volumeId;
    }

    /// <summary>Without a batch ID an entry forms its own batch; a GUID batch ID is normalized.</summary>
    private static string MapBatchId(string? batchId, Guid entryId)
        => string.IsNullOrWhiteSpace(batchId) ? entryId.ToString("N", System.Globalization.CultureInfo.InvariantCulture)
            : Guid.TryParse(batchId.Trim(), out var parsed) ? parsed.ToString("N", System.Globalization.CultureInfo.InvariantCulture) : batchId.Trim();

    private static OperationType MapOperation(string? operation)
        => operation?.Trim().ToUpperInvariant() switch
        {
            "REMOVE" => OperationType.Remove,
            "ROLLBACK" => OperationType.Rollback,
            _ => OperationType.Install
        };

    private static ItemOutcome MapOutcome(string? result)
        => result?.Trim().ToUpperInvariant() switch
        {
            "FAILED" => ItemOutcome.Failed,
            "ALREADYINSTALLED" => ItemOutcome.AlreadyInstalled,
            "NOTAPPLICABLE" => ItemOutcome.NotApplicable,
            "SKIPPED" => ItemOutcome.Skipped,
            _ => ItemOutcome.Succeeded
        };

    /// <summary>
    /// Deterministic GUID of the version 1.x entry, hashed from the file path, the record position
    /// (index, no clock) and the raw record text.
    /// </summary>
    private static Guid DeriveEntryId(string fullPath, int index, string rawRecord)
    {
        // The path is lowercased so the same file reached with different casing yields the same
        // IDs; the index keeps two identical records in one file apart. Changing the prefix,
        // separator or casing here changes every imported ID and duplicates entries already
        // carried over.
        var bytes = Encoding.UTF8.GetBytes(EntryIdPrefix + fullPath.ToLowerInvariant() + "|" +
            index.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + rawRecord);
        // Only the first 16 of the 32 hash bytes are used, exactly the size of a GUID.
        return new Guid(System.Security.Cryptography.SHA256.HashData(bytes).AsSpan(0, 16));
    }

    private bool IsSameFile(LegacyImportRecord record, string fullPath)
        => string.Equals(record.Sid, _userSid, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(record.File, fullPath, StringComparison.OrdinalIgnoreCase);

    private LegacyImportMarker ReadMarker(string markerFile)
    {
        try
        {
            if (!File.Exists(markerFile))
                return new LegacyImportMarker();

            var marker = JsonSerializer.Deserialize(File.ReadAllBytes(markerFile), HistoryJsonContext.Default.LegacyImportMarker);
            if (marker is not null)
            {
                // A marker whose Imports list is null or contains null records is repaired in
                // place instead of being treated as corrupt.
                marker.Imports = (marker.Imports ?? new List<LegacyImportRecord>()).Where(record => record is not null).ToList();
                return marker;
            }
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            Internals.Log?.Warning(exception, "The legacy import marker {0} is unreadable", markerFile);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Internals.Log?.Warning(exception, "The legacy import marker {0} could not be read", markerFile);
            return new LegacyImportMarker();
        }
        // Read but not deserialized: the file is kept aside and an empty marker is started.
        KeepCorruptMarker(markerFile);
        return new LegacyImportMarker();
    }

    /// <summary>An unreadable import marker is kept as <c>.corrupt-&lt;timestamp&gt;</c> evidence before an empty one is started.</summary>
    private void KeepCorruptMarker(string markerFile)
    {
        var target = markerFile + ".corrupt-" + _store.Time.GetLocalNow().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            // A second corrupt marker within the same second gets a random suffix, so the earlier
            // copy is not overwritten.
            if (File.Exists(target))
                target += "-" + Guid.NewGuid().ToString("N", System.Globalization.CultureInfo.InvariantCulture)[..8];
            File.Move(markerFile, target);
            Internals.Log?.Warning("The unreadable legacy import marker was kept as {0}.", target);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Internals.Log?.Warning(exception, "The unreadable legacy import marker {0} could not be kept aside", markerFile);
        }
    }

    private static void WriteMarker(string markerFile, LegacyImportMarker marker)
    {
        try
        {
            HistoryStore.WriteAtomically(markerFile, stream =>
                JsonSerializer.Serialize(stream, marker, HistoryJsonContext.Default.LegacyImportMarker));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Internals.Log?.Warning(exception, "The legacy import marker {0} could not be written", markerFile);
        }
    }

    /// <summary>
    /// SID of the current process user, attributing a noted import to the user it belongs to.
    /// Without one the operator name stands in.
    /// </summary>
    private static string GetProcessUserSid(ISystemEnvironment environment)
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var sid = identity.User?.Value;
            if (!string.IsNullOrEmpty(sid))
                return sid;
        }
        catch (System.Security.SecurityException exception)
        {
            Internals.Log?.Debug("The SID of the process user is not available: {0}", exception.Message);
        }
        // The operator name, or an empty string, takes the place of the SID, so marker records are
        // then matched by that value instead.
        return environment.CurrentOperator ?? string.Empty;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z]:\\?$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex DriveRootRegex();
}
