/*
 * Keeps a JSON list of image mount records on disk and lets callers look up, add, remove and flag
 * entries, and also creates and deletes the randomly named folders used for new mounts. Every
 * change goes through Update: it takes the in-process lock, then a cross-process lock file, reads
 * the list with ReadLocked, applies the caller's change and writes the whole document with
 * WriteLocked only when that change reports an edit. Reads go through TryReadAll, which falls back
 * to a parse-only read when the lock file cannot be taken. Entries are matched by SamePath, so
 * different spellings of one folder hit the same record. EnsureAvailable must succeed before any
 * registry file is touched.
 */
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using DataDirectories = MelsaRa.Shared.UpdateManager.Library.Support.DataDirectories;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing;

/// <summary>
/// Tracks which mount folders are used by image work. The entries say whether a mount counts as
/// this engine's and whether the image in it has been changed. Stored as mounts.json in the data
/// root's <c>mounts</c> folder.
/// </summary>
internal sealed class ImageMountRegistry
{
    /// <summary>File name of the registry, fixed and versioned.</summary>
    internal const string FileName = "mounts.json";

    /// <summary>Schema generation of <see cref="FileName"/>; other generations are handled as unreadable.</summary>
    internal const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Six random bytes become a twelve-character lowercase hex folder name, two hex digits per
    /// byte.
    /// </summary>
    private const int MountFolderNameBytes = 6;
    /// <summary>
    /// With ten attempts and 100 ms between them, AcquireFileLock sleeps at most nine times, about
    /// 0.9 seconds, because the tenth IOException is not retried.
    /// </summary>
    private const int LockAttempts = 10;
    private static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(100);

    private readonly string _dataRoot;
    /// <summary>
    /// This and the protection override are only passed on unchanged to DataDirectories calls.
    /// </summary>
    private readonly string? _trustedBase;
    private readonly bool? _protectionOverride;
    private readonly TimeProvider _time;
    /// <summary>
    /// Once true it stays true; a false result is re-checked on every call, while
    /// _unavailableLogged keeps the warning to a single log entry.
    /// </summary>
    private bool _available;
    private bool _unavailableLogged;
    /// <summary>
    /// Serializes registry work within this process; the lock file from AcquireFileLock covers
    /// other processes.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// dataRoot must not be blank and is made absolute before the registry folder, file path and
    /// mount root are derived from it. The time provider is used only for the timestamp of
    /// corrupt-file copies.
    /// </summary>
    internal ImageMountRegistry(string dataRoot, TimeProvider? time = null, string? trustedBase = null, bool? requireProtection = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        _dataRoot = Path.GetFullPath(dataRoot);
        _time = time ?? TimeProvider.System;
        _trustedBase = trustedBase;
        _protectionOverride = requireProtection;
        Directory = DataDirectories.Mounts(_dataRoot);
        FilePath = Path.Combine(Directory, FileName);
        MountRoot = DataDirectories.Mount(_dataRoot);
    }

    internal string Directory { get; }

    internal string FilePath { get; }

    /// <summary>The root under which the engine creates its own mount folders.</summary>
    internal string MountRoot { get; }

    internal bool EnsureAvailable()
    {
        lock (_sync)
        {
            if (_available) return true;
            // Unlike TryCreateMountDirectory, the data root is passed as the second argument here.
            _available = DataDirectories.TryEnsure(Directory, _dataRoot, _trustedBase, DataDirectories.RequiresProtection(_protectionOverride));
            if (!_available && !_unavailableLogged)
            {
                _unavailableLogged = true;
                Logging.Internals.Log?.Warning("The mount registry folder {0} is not trusted; image mounts cannot be registered.", Directory);
            }
            return _available;
        }
    }

    /// <summary>All registered mounts; <see langword="null"/> when the registry cannot be read.</summary>
    internal IReadOnlyList<ImageMountRecord>? TryReadAll()
    {
        if (!EnsureAvailable()) return null;
        lock (_sync)
        {
            using var @lock = AcquireFileLock();
            try
            {
                // With the file lock held, ReadLocked may move a damaged file aside or restore the
                // backup; without it, ReadUnlocked only parses and returns null for an unreadable
                // file instead of an empty list.
                return @lock is null ? ReadUnlocked() : ReadLocked();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Logging.Internals.Log?.Warning(exception, "The mount registry {0} could not be read", FilePath);
                return null;
            }
        }
    }

    /// <summary>
    /// False only when the registry cannot be read; true with a null record means the read worked
    /// but no entry matched.
    /// </summary>
    internal bool TryFind(string mountPath, out ImageMountRecord? record)
    {
        record = null;
        var all = TryReadAll();
        if (all is null) return false;
        record = all.FirstOrDefault(entry => SamePath(entry.MountPath, mountPath));
        return true;
    }

    /// <summary>
    /// An unreadable registry gives the same false as a path that is not registered.
    /// </summary>
    internal bool Contains(string mountPath) => TryFind(mountPath, out var record) && record is not null;

    internal bool Register(ImageMountRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentException.ThrowIfNullOrWhiteSpace(record.MountPath);
        // The stored path is normalized so the file keeps one form per folder, and any existing
        // entry for that folder is replaced rather than duplicated.
        var normalized = record with { MountPath = NormalizePath(record.MountPath) };
        // The change always reports an edit, so the document is always written; false comes only
        // from an unavailable folder, a lock timeout or an I/O error.
        return Update(mounts =>
        {
            _ = mounts.RemoveAll(entry => SamePath(entry.MountPath, normalized.MountPath));
            mounts.Add(normalized);
            return true;
        })
            is true;
    }

    /// <summary>
    /// A path with no entry still gives true, since the change reports no edit and Update returns
    /// true without writing.
    /// </summary>
    internal bool Remove(string mountPath)
        => Update(mounts => mounts.RemoveAll(entry => SamePath(entry.MountPath, mountPath)) > 0) is true;

    /// <summary>
    /// Example: an unknown path gives false; a registered path already holding the requested flag
    /// gives true without a write, because registered is set before the equality check.
    /// </summary>
    internal bool SetModified(string mountPath, bool modified)
    {
        var registered = false;
        var ok = Update(mounts =>
        {
            var index = mounts.FindIndex(entry => SamePath(entry.MountPath, mountPath));
            if (index < 0) return false;
            registered = true;
            if (mounts[index].Modified == modified) return false;
            mounts[index] = mounts[index] with { Modified = modified };
            return true;
        });
        return registered && ok is true;
    }

    /// <summary>
    /// Drops entries that DISM no longer lists, but only when their folder has no content; leftover
    /// files keep the entry, because the folder belongs to the user then. Returns the dropped entries.
    /// </summary>
    internal IReadOnlyList<ImageMountRecord> RemoveMissing(IReadOnlyCollection<string> mountedPaths)
    {
        ArgumentNullException.ThrowIfNull(mountedPaths);
        var dropped = new List<ImageMountRecord>();
        return Update(mounts =>
            {
                // Loops over a snapshot so entries can be removed from the live list inside the
                // loop.
                foreach (var entry in mounts.ToArray())
                {
                    if (mountedPaths.Any(path => SamePath(path, entry.MountPath))) continue;
                    // A folder that cannot be read also counts as having content, so its entry is
                    // kept.
                    if (HasContent(entry.MountPath))
                    {
                        Logging.Internals.Log?.Warning("Engine mount {0} is not listed by DISM but its folder is not empty; the entry is kept.", entry.MountPath);
                        continue;
                    }
                    _ = mounts.Remove(entry);
                    dropped.Add(entry);
                }
                // If Update then fails, the caller gets an empty list even though entries were
                // collected in dropped.
                return dropped.Count > 0;
            })
            ? dropped
            : new List<ImageMountRecord>();
    }

    /// <summary>
    /// Creates a fresh, empty folder for a new engine mount. The segment is derived from random bytes
    /// only, so dynamic path data cannot become its own location; existing folders are never reused.
    /// </summary>
    internal string? TryCreateMountDirectory()
    {
        var protect = DataDirectories.RequiresProtection(_protectionOverride);
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Up to three random names are tried; a name whose folder already exists is skipped,
            // and three such collisions end in null.
            var candidate = Path.Combine(MountRoot, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(MountFolderNameBytes)));
            if (System.IO.Directory.Exists(candidate)) continue;
            // The candidate is passed as both arguments; a TryEnsure failure ends the method at
            // once instead of trying another name.
            if (!DataDirectories.TryEnsure(candidate, candidate, _trustedBase, protect)) return null;
            // Checked after creation as well: a folder that shows entries, or cannot be read, is
            // rejected with null.
            if (HasContent(candidate))
            {
                Logging.Internals.Log?.Warning("The new mount folder {0} is not empty; it is not used.", candidate);
                return null;
            }
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Removes an engine mount folder after it has been unmounted. Only folders directly below the
    /// engine's mount root are touched; nothing below is followed through reparse points.
    /// </summary>
    internal bool TryDeleteMountDirectory(string mountPath)
    {
        try
        {
            // After normalizing, the parent must equal MountRoot, so deeper paths and the mount
            // root itself are refused; a malformed path raises ArgumentException, which is caught
            // below as false.
            var path = NormalizePath(mountPath);
            var parent = Path.GetDirectoryName(path);
            if (parent is null || !SamePath(parent, MountRoot))
            {
                Logging.Internals.Log?.Warning("{0} is not an engine mount folder; it is not deleted.", path);
                return false;
            }
            var info = new DirectoryInfo(path);
            // A folder that is already gone counts as deleted.
            if (!info.Exists) return true;
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                Logging.Internals.Log?.Warning("Mount folder {0} is a reparse point; it is not deleted.", path);
                return false;
            }
            // Non-recursive, so a folder that still holds content throws IOException and the
            // method returns false.
            info.Delete(false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Logging.Internals.Log?.Warning(exception, "Mount folder {0} could not be deleted", mountPath);
            return false;
        }
    }

    /// <summary>
    /// Strips a device prefix through TargetKeys, then uses the normalized folder form when
    /// TryNormalizeFolderPath succeeds; otherwise the stripped text is returned unchanged.
    /// </summary>
    internal static string NormalizePath(string path)
    {
        var target = TargetKeys.StripDevicePrefix(path);
        return TargetKeys.TryNormalizeFolderPath(target, out var normalized) ? normalized : target;
    }

    /// <summary>
    /// Null never matches, not even null against null; otherwise both sides are normalized and
    /// compared ordinally, ignoring case.
    /// </summary>
    internal static bool SamePath(string? first, string? second)
        => first is not null && second is not null && string.Equals(NormalizePath(first), NormalizePath(second), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing folder has no content; an I/O or access error is logged and treated as content, so
    /// entries are kept and new folders rejected when they cannot be inspected.
    /// </summary>
    private static bool HasContent(string folder)
    {
        try
        {
            return System.IO.Directory.Exists(folder) && System.IO.Directory.EnumerateFileSystemEntries(folder).Any();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Logging.Internals.Log?.Info("Mount folder {0} not readable: {1}", folder, exception.Message);
            return true;
        }
    }

    /// <summary>
    /// The callback returns whether it edited the list; false skips the write but still yields
    /// true. False from Update means an unavailable folder, a lock timeout, or an exception while
    /// reading or writing.
    /// </summary>
    private bool Update(Func<List<ImageMountRecord>, bool> change)
    {
        if (!EnsureAvailable()) return false;
        lock (_sync)
        {
            using var @lock = AcquireFileLock();
            // Writes have no unlocked fallback, unlike TryReadAll.
            if (@lock is null)
            {
                Logging.Internals.Log?.Warning("The mount registry {0} stayed locked; the change is not recorded.", FilePath);
                return false;
            }
            try
            {
                // This read may already repair or move files, even when the change then makes no
                // edit.
                var mounts = ReadLocked().ToList();
                if (!change(mounts)) return true;
                WriteLocked(new ImageMountRegistryDocument { Mounts = mounts });
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                Logging.Internals.Log?.Error(exception, "The mount registry {0} could not be written", FilePath);
                return false;
            }
        }
    }

    /// <summary>
    /// Parses the current file, restoring a sibling backup for a missing or damaged current file.
    /// Callers hold the in-process lock and the cross-process file lock.
    /// </summary>
    private List<ImageMountRecord> ReadLocked()
    {
        // The .bak sibling is the previous file, kept by File.Replace in WriteLocked.
        var backupPath = FilePath + ".bak";
        if (!File.Exists(FilePath))
        {
            if (File.Exists(backupPath) && TryParse(File.ReadAllBytes(backupPath), out var restored, out _))
            {
                // Copy without overwrite, since the current file was just found to be absent.
                File.Copy(backupPath, FilePath, false);
                Logging.Internals.Log?.Warning("The mount registry {0} was missing; restored from its backup.", FilePath);
                return restored;
            }
            // No file and no usable backup is treated as an empty registry.
            return [];
        }
        if (TryParse(File.ReadAllBytes(FilePath), out var mounts, out var error)) return mounts;

        var corruptPath = GetCorruptCopyPath();
        // The damaged file is moved aside before the backup is tried, keeping its bytes for
        // inspection and freeing the main path for the copy.
        File.Move(FilePath, corruptPath);
        // error is null when the JSON parsed but the document was null or had another schema
        // version, hence the substitute exception.
        Logging.Internals.Log?.Error(error ?? new InvalidDataException("Invalid schema version."), "The mount registry {0} is unreadable; kept as {1}", FilePath, corruptPath);
        if (File.Exists(backupPath) && TryParse(File.ReadAllBytes(backupPath), out var recovered, out _))
        {
            File.Copy(backupPath, FilePath, false);
            Logging.Internals.Log?.Warning("The mount registry {0} was restored from its backup.", FilePath);
            return recovered;
        }
        return [];
    }

    /// <summary>
    /// Parses the current file without writing. An unreadable file yields <see langword="null"/>,
    /// not "no mounts".
    /// </summary>
    private IReadOnlyList<ImageMountRecord>? ReadUnlocked()
    {
        // A missing file is an empty registry; the backup is not consulted on this path.
        if (!File.Exists(FilePath)) return [];
        return TryParse(File.ReadAllBytes(FilePath), out var mounts, out _) ? mounts : null;
    }

    private static bool TryParse(byte[] content, out List<ImageMountRecord> mounts, out Exception? error)
    {
        mounts = [];
        error = null;
        try
        {
            var document = JsonSerializer.Deserialize(content, ImageMountRegistryJsonContext.Default.ImageMountRegistryDocument);
            // A null document or a schema version other than CurrentSchemaVersion gives false with
            // error left null.
            if (document is null || document.SchemaVersion != CurrentSchemaVersion) return false;
            // A missing Mounts array yields an empty list; null entries and entries with a blank
            // MountPath are dropped.
            mounts = (document.Mounts ?? []).Where(entry => entry is not null && !string.IsNullOrWhiteSpace(entry.MountPath)).ToList();
            return true;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException)
        {
            error = exception;
            return false;
        }
    }

    /// <summary>Writes the whole document through a temporary file; the old file becomes the backup.</summary>
    private void WriteLocked(ImageMountRegistryDocument document)
    {
        // The fixed name relies on the caller holding the cross-process lock, as Update does, so
        // only one writer uses it at a time.
        var tempPath = FilePath + ".tmp";
        using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, document, ImageMountRegistryJsonContext.Default.ImageMountRegistryDocument);
            // Flush(true) pushes the bytes to disk before the swap, not just out of the stream
            // buffer.
            stream.Flush(true);
        }
        // File.Replace installs the new file and keeps the old one as .bak in one call; on the
        // first write there is nothing to replace, so a plain move is used.
        if (File.Exists(FilePath)) File.Replace(tempPath, FilePath, FilePath + ".bak", true);
        else File.Move(tempPath, FilePath);
    }

    private string GetCorruptCopyPath()
    {
        // Example: a local time of 14:05:09 gives a suffix .corrupt-yyyyMMdd-140509, with that
        // day's date in place of yyyyMMdd.
        var stamp = _time.GetLocalNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var path = FilePath + ".corrupt-" + stamp;
        // Another damaged file within the same second gets -2 appended, then -3, and so on until
        // the name is free.
        for (var index = 2; File.Exists(path); index++) path = FilePath + ".corrupt-" + stamp + "-" + index.ToString(CultureInfo.InvariantCulture);
        return path;
    }

    /// <summary>
    /// Takes the exclusive cross-process lock. Returns <see langword="null"/> when it cannot be
    /// obtained; callers then decide whether that is fatal. The file is deleted on release.
    /// </summary>
    private FileStream? AcquireFileLock()
    {
        var lockPath = FilePath + ".lock";
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // FileShare.None makes any other open of the lock file fail while this stream is
                // held, and DeleteOnClose removes the file when the caller disposes the stream.
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException) when (attempt < LockAttempts)
            {
                // Only IOException is retried; the tenth one, or any UnauthorizedAccessException
                // at once, reaches the next catch and returns null.
                Thread.Sleep(LockRetryDelay);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Logging.Internals.Log?.Warning("Mount registry lock {0} not available: {1}", lockPath, exception.Message);
                return null;
            }
        }
    }
}
