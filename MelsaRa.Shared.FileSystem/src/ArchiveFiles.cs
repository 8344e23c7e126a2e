using System.IO;
using System.IO.Compression;

namespace MelsaRa.Shared.FileSystem
{
    // Enumeration and extraction of the content of a .zip archive. An anchor is either the .zip
    // file itself or a folder inside it; the archive is found by walking AbstractObject.Parent
    // from the archive members up to the .zip file.




    public class ArchiveFiles : IDisposable
    {
        private readonly AbstractObject Parent;

        /// <summary>
        /// Filled on the first Find and then drained one entry per call; once it is empty, Find
        /// keeps returning null.
        /// </summary>
        private Stack<ArchiveFile>? ArchiveFileList = null;


        public ArchiveFiles(AbstractObject parent)
        {
            this.Parent = parent;
        }


        // ------------------------------------------------------------------
        // Anchor detection and path math
        // ------------------------------------------------------------------
        #region Detection and path math

        public static bool IsArchiveFileName(string name)
        {
            return name != null && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsArchiveAnchor(AbstractObject? anchor)
        {
            if (anchor == null)
            {
                return false;
            }

            // Inside an archive only folders are anchors. Outside it, only plain files whose name
            // ends in .zip, in any letter case, count.
            return anchor.IsArchive
                ? anchor.IsFolder // folders inside an archive are anchors, too
                : anchor.IsFile && anchor.AbstractType == AbstractType.Native && IsArchiveFileName(anchor.Name);
        }

        /// <summary>
        /// Enumerates every entry of the archive file together with its path inside the archive.
        /// </summary>
        public static IReadOnlyList<(string FolderInArchive, ArchiveFile Entry)> ReadAllEntries(string archivePath)
        {
            // Delegate to the flat-index singleton, which already has every entry of the archive
            // in memory (folders as ArchiveFile entries with IsDirectory true).
            return ArchiveIndex.ReadAll(archivePath);
        }

        /// <summary>
        /// For an anchor (the .zip file or a folder inside it), returns the archive file system
        /// path and the '/'-separated folder path inside the archive.
        /// </summary>
        public static bool TryGetLocation(AbstractObject anchor, out string archivePath, out string folderInArchive)
        {
            archivePath = string.Empty;
            folderInArchive = string.Empty;

            if (!IsArchiveAnchor(anchor))
            {
                return false;
            }

            return TryWalkToArchive(anchor, out archivePath, out folderInArchive);
        }

        /// <summary>
        /// For a file object that lives inside an archive, returns the archive file system path
        /// and the absolute in-archive path of the entry by walking AbstractObject.Parent up to
        /// the anchor and collecting the names in between.
        /// </summary>
        public static bool TryGetEntryLocation(AbstractObject entry, out string archivePath, out string pathInArchive)
        {
            archivePath = string.Empty;
            pathInArchive = string.Empty;

            if (entry == null || !entry.IsArchive)
            {
                return false;
            }

            return TryWalkToArchive(entry, out archivePath, out pathInArchive);
        }

        /// <summary>
        /// Shared ascent for archive members: collects the names of all archive members between
        /// the start and the object holding them, which is taken as the archive file.
        /// </summary>
        private static bool TryWalkToArchive(AbstractObject start, out string archivePath, out string pathInArchive)
        {
            archivePath = string.Empty;
            pathInArchive = string.Empty;

            List<string> aComponents = [];
            AbstractObject? anObject = start;

            // Climbs through the archive members; the first object that is not a member is taken
            // as the .zip. Example: a/b/c.txt in x.zip gives the components [c.txt, b, a], which
            // are reversed to "a/b/c.txt".
            while (anObject != null && anObject.IsArchive)
            {
                aComponents.Add(anObject.Name);
                anObject = anObject.Parent;
            }

            // The chain ran out with only archive members and no containing file.
            if (anObject == null) // chain ended without a .zip anchor
            {
                return false;
            }

            aComponents.Reverse();

            archivePath = anObject.FullPath;
            pathInArchive = string.Join("/", aComponents);

            return true;
        }

        #endregion


        // ------------------------------------------------------------------
        // Extraction
        // ------------------------------------------------------------------
        #region Extraction

        /// <summary>
        /// Extracts a single file entry to target without mutating entry.
        /// </summary>
        public static void ExtractFile(AbstractObject entry, string targetFilePath, CancellationToken cancellationToken = default)
        {
            if (!entry.IsFile || !TryGetEntryLocation(entry, out var archivePath, out var pathInArchive))
            {
                throw new ArgumentException("Not a file inside an archive", nameof(entry));
            }

            // The lookup goes through the cached index, not the zip stream, so a rewritten archive
            // is re-indexed before it is used.
            var item = ArchiveIndex.FindEntry(archivePath, pathInArchive);

            if (item is null || item.IsDirectory || item.EntryName.Length == 0)
            {
                throw new FileNotFoundException(null, entry.FullPath);
            }

            // Encrypted entries are refused before any target file is created.
            if (item.FileAttributes.HasFlag(FileAttributes.Encrypted))
            {
                throw new ArchiveEntryEncryptedException(entry.FullPath);
            }

            var completed = false;

            try
            {
                using FileStream archiveStream = new(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                using ZipArchive archive = new(archiveStream, ZipArchiveMode.Read, leaveOpen: false);
                var source = archive.GetEntry(item.EntryName) ?? throw new FileNotFoundException(null, entry.FullPath);
                using (var data = source.Open())
                using (FileStream target = new(targetFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Set as soon as this call has created the target, so any later failure
                    // deletes the partial file.
                    completed = true;

                    var buffer = new byte[81920];
                    while (true)
                    {
                        var count = data.Read(buffer, 0, buffer.Length);
                        if (count == 0)
                        {
                            break;
                        }

                        // Cancellation is checked after each read and before the write, so a
                        // cancelled extraction leaves nothing behind.
                        cancellationToken.ThrowIfCancellationRequested();
                        target.Write(buffer, 0, count);
                    }
                }

                // Preserve the entry timestamp of the original archived file.

                File.SetLastWriteTime(targetFilePath, item.LastWriteTime);
            }
            catch (Exception e)
            {
                if (completed)
                {
                    try
                    {
                        File.Delete(targetFilePath);
                    }
                    catch
                    {
                    }
                }

                // Corrupt zip data is wrapped as an IOException, so callers handle a single
                // exception type.
                if (e is InvalidDataException)
                {
                    throw new IOException(e.Message, e);
                }

                throw;
            }
        }

        #endregion


        // ------------------------------------------------------------------
        // AbstractObject-tree facade (lazy enumeration in the virtual workspace)
        // ------------------------------------------------------------------
        #region AbstractObject facade

        public ArchiveFile? Find()
        {
            // TryGetLocation fails for any parent that is not an archive anchor, and the list is
            // then empty.
            if (this.ArchiveFileList == null)
            {
                this.ArchiveFileList = TryGetLocation(this.Parent, out var archivePath, out var folderInArchive)
                    ? new Stack<ArchiveFile>(ArchiveIndex.ReadFolder(archivePath, folderInArchive)) // one flat index, one stream pass, amortized by the LRU cache
                    : new Stack<ArchiveFile>();
            }

            return this.ArchiveFileList.Count > 0 ? this.ArchiveFileList.Pop() : null;
        }

        public void Dispose()
        {
            this.ArchiveFileList = null;
            GC.SuppressFinalize(this);
        }

        #endregion
    }




    /// <summary>
    /// Single-pass flat index of one archive file: the folder -> entry tree is built once per
    /// archive version (size and timestamp of the archive file) and kept in a small LRU cache,
    /// so random access for large archives stops requiring one stream pass per folder.
    /// </summary>
    internal sealed class ArchiveIndex
    {
        /// <summary>
        /// At most 8 archives stay indexed; the least recently used one is dropped first.
        /// </summary>
        private const int CacheSize = 8;

        private static readonly LinkedList<ArchiveIndex> Cache = new();
        private static readonly object CacheLock = new();

        private readonly string ArchivePath;
        private readonly long ArchiveSize;
        private readonly DateTime ArchiveLastWriteTimeUtc;

        // folder key = '/'-separated path inside the archive, "" for the archive root
        private readonly Dictionary<string, Dictionary<string, ArchiveFile>> Folders = new(StringComparer.OrdinalIgnoreCase);

        private ArchiveIndex(string archivePath, long archiveSize, DateTime archiveLastWriteTimeUtc)
        {
            this.ArchivePath = archivePath;
            this.ArchiveSize = archiveSize;
            this.ArchiveLastWriteTimeUtc = archiveLastWriteTimeUtc;
        }


        public static List<ArchiveFile> ReadFolder(string archivePath, string folderInArchive)
        {
            var index = Get(archivePath);

            if (index != null && index.Folders.TryGetValue(folderInArchive, out var folder))
            {
                return new List<ArchiveFile>(folder.Values);
            }

            return new List<ArchiveFile>();
        }

        /// <summary>
        /// Flattens the archive tree into (archive-root-relative path, entry) pairs.
        /// </summary>
        public static List<(string FolderInArchive, ArchiveFile Entry)> ReadAll(string archivePath)
        {
            List<(string FolderInArchive, ArchiveFile Entry)> list = [];
            var index = Get(archivePath);

            if (index == null)
            {
                return list;
            }

            foreach (var pair in index.Folders)
            {
                foreach (var entry in pair.Value.Values)
                {
                    // Root entries get no leading slash: "readme.txt", but "sub/readme.txt".
                    list.Add((pair.Key.Length == 0 ? entry.Name : pair.Key + "/" + entry.Name, entry));
                }
            }

            return list;
        }

        public static ArchiveFile? FindEntry(string archivePath, string pathInArchive)
        {
            // A path with no slash belongs to the root folder: "a.txt" gives the key "" and the
            // name "a.txt".
            var slash = pathInArchive.LastIndexOf('/');
            var folderKey = slash < 0 ? string.Empty : pathInArchive.Substring(0, slash);
            var name = pathInArchive.Substring(slash + 1);
            var index = Get(archivePath);

            if (index != null && index.Folders.TryGetValue(folderKey, out var folder) && folder.TryGetValue(name, out var entry))
            {
                return entry;
            }

            return null;
        }

        /// <summary>
        /// Returns null when the archive is missing or cannot be queried; an index is reused only
        /// while both the size and the UTC write time match.
        /// </summary>
        private static ArchiveIndex? Get(string archivePath)
        {
            FileInfo info;
            try
            {
                info = new FileInfo(archivePath);
                if (!info.Exists)
                {
                    return null;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return null;
            }

            var size = info.Length;
            var lastWriteTimeUtc = info.LastWriteTimeUtc;

            lock (CacheLock)
            {
                for (var node = Cache.First; node != null; node = node.Next)
                {
                    var candidate = node.Value;
                    if (string.Equals(candidate.ArchivePath, archivePath, StringComparison.OrdinalIgnoreCase))
                    {
                        // Removed in both cases: a match moves to the front, and a stale entry
                        // stays out until the rebuild below replaces it.
                        Cache.Remove(node);

                        if (candidate.ArchiveSize == size && candidate.ArchiveLastWriteTimeUtc == lastWriteTimeUtc)
                        {
                            Cache.AddFirst(node);
                            return candidate;
                        }

                        break; // same path, outdated version invalidated by the traversal above
                    }
                }
            }

            // Built outside the lock so a slow read does not block other archives; two threads may
            // both build the same index, and then both copies are cached.
            var built = new ArchiveIndex(archivePath, size, lastWriteTimeUtc);

            built.Read();

            lock (CacheLock)
            {
                Cache.AddFirst(built);

                while (Cache.Count > CacheSize)
                {
                    Cache.RemoveLast();
                }
            }

            return built;
        }


        private void Read()
        {
            // The root key exists even when reading fails, so lookups see an empty archive.
            this.Folders[string.Empty] = new Dictionary<string, ArchiveFile>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using FileStream stream = new(ArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                using ZipArchive archive = new(stream, ZipArchiveMode.Read, leaveOpen: false);

                foreach (var entry in archive.Entries)
                {
                    AddEntry(entry);
                }
            }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                // partially enumerated or unreadable archive; never throw into the virtual workspace
            }
        }

        /// <summary>
        /// Normalizes an entry name into the folder tree. Single forward slashes only; explicit
        /// relative markers are dropped and path anomalies (traversal, invalid name characters)
        /// skip the entry outright, mitigating zip-slip.
        /// </summary>
        private void AddEntry(ZipArchiveEntry entry)
        {
            // Backslashes are treated as separators; an entry name ending in a slash marks a
            // folder entry.
            var normalized = entry.FullName.Replace('\\', '/');

            var isDirectory = normalized.EndsWith('/');
            var components = SplitPath(normalized);

            if (components == null || components.Count == 0)
            {
                return;
            }

            // Folders may appear without explicit entries; such synthesized folders carry no
            // timestamp (DateTime.MinValue) until their own folder entry shows up.
            var lastWriteTime = entry.LastWriteTime.LocalDateTime;

            var parentKey = string.Empty;
            // A file's last component is the file itself, so its folders are all components but
            // the last; a folder entry owns all of them.
            var ownFolderCount = isDirectory ? components.Count : components.Count - 1;

            for (var i = 0; i < ownFolderCount; i++)
            {
                var isOwnFolder = isDirectory && i == ownFolderCount - 1;

                // Only the entry's own folder gets its timestamp; ancestor folders made on the way
                // are created without one.
                parentKey = AddFolder(parentKey, components[i], isOwnFolder ? lastWriteTime : null);
            }

            if (isDirectory)
            {
                return; // the folder entry itself is represented by its key
            }

            var folder = this.Folders[parentKey];

            // A file whose name is already taken, even by a folder, is dropped.
            if (folder.ContainsKey(components[^1]))
            {
                return; // duplicate entry names: first one wins
            }

            // Keeps only the ReadOnly, Hidden, System and Archive bits of the low byte; with none
            // of them set, the entry becomes Normal.
            var attributes = (FileAttributes)(entry.ExternalAttributes & 0xFF & 0x27); // DOS/FAT namespace only

            if (entry.IsEncrypted)
            {
                attributes |= FileAttributes.Encrypted;
            }

            folder[components[^1]] = new ArchiveFile
            {
                Name = components[^1],
                EntryName = entry.FullName,
                LastWriteTime = lastWriteTime,
                CreationTime = lastWriteTime,
                Size = entry.Length,
                SizeOnDisk = entry.CompressedLength,
                FileAttributes = attributes == 0 ? FileAttributes.Normal : attributes,
            };
        }

        private string AddFolder(string parentKey, string name, DateTime? lastWriteTime)
        {
            var key = parentKey.Length == 0 ? name : parentKey + "/" + name;
            var parentFolder = this.Folders[parentKey];

            // A file already stored under this name is replaced by the folder.
            if (parentFolder.TryGetValue(name, out var existing) && existing.IsDirectory)
            {
                // Only a placeholder timestamp of MinValue is filled in later; a real timestamp is
                // never overwritten.
                if (lastWriteTime.HasValue && existing.LastWriteTime == DateTime.MinValue)
                {
                    existing.LastWriteTime = lastWriteTime.Value;
                    existing.CreationTime = lastWriteTime.Value;
                }

                // else: first writer wins, synthesized or explicit either way
            }
            else
            {
                parentFolder[name] = new ArchiveFile
                {
                    Name = name,
                    LastWriteTime = lastWriteTime ?? DateTime.MinValue,
                    CreationTime = lastWriteTime ?? DateTime.MinValue,
                    FileAttributes = FileAttributes.Directory,
                };
            }

            if (!this.Folders.ContainsKey(key))
            {
                this.Folders[key] = new Dictionary<string, ArchiveFile>(StringComparer.OrdinalIgnoreCase);
            }

            return key;
        }

        private static List<string>? SplitPath(string fullName)
        {
            List<string> parts = [];

            // Empty parts are dropped, so "a//b" and "/a" split the same way as "a/b" and "a".
            foreach (var part in fullName.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == ".")
                {
                    continue;
                }

                // One bad part rejects the whole entry, so nothing from it reaches the index.
                if (part == ".." || part.IndexOfAny(InvalidNameChars) >= 0)
                {
                    return null; // path anomaly
                }

                parts.Add(part);
            }

            return parts;
        }

        private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars();
    }
}
