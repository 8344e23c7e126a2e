/*
 * Exposes one logical volume of a virtual disk as an ImageFileSystem. Initialization selects the
 * volume by index from a VirtualDiskHandler's volume manager and opens a
 * VirtualDiskFileSystemReader on it, using either a handler it creates and owns or one passed in
 * by the caller. Files are identified by synthetic object IDs assigned from their full paths in
 * the order they are first listed, starting at 1. BuildFileTree and GetDirectoryEntries assign
 * these IDs, while ExtractFile and GetPathForObjectId only look them up, so an entry must be
 * listed before it can be extracted. Volume listing and the reader share the handler's SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class VhdImageFileSystem : ImageFileSystem, IDisposable
    {
        private VirtualDiskHandler? _handler;
        private VirtualDiskFileSystemReader? _reader;
        private bool _ownsHandler;
        private bool _disposed;
        private ImageInformation? _handlerOwner;

        /// <summary>
        /// Creates, owns and opens its own handler. Returns false for an out-of-range index or on
        /// any exception; in that case the handler may stay open until Dispose.
        /// </summary>
        public bool Initialize(string path, int volumeIndex)
        {
            try
            {
                _handler = new VirtualDiskHandler();
                _ownsHandler = true;
                _handler.Open(path, FileAccess.Read);

                DiscUtils.LogicalVolumeInfo[] volumes;
                // Volumes are listed under the handler's SyncRoot, the same lock object given to
                // the reader.
                lock (_handler.SyncRoot)
                {
                    volumes = _handler.GetVolumeManager().GetLogicalVolumes();
                }
                if (volumeIndex < 0 || volumeIndex >= volumes.Length)
                    return false;

                _reader = new VirtualDiskFileSystemReader(_handler.SyncRoot);
                _reader.Open(volumes[volumeIndex]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal bool Initialize(ImageInformation owner, VirtualDiskHandler handler, int volumeIndex)
        {
            _handlerOwner = owner;
            return Initialize(handler, volumeIndex);
        }

        /// <summary>
        /// The handler is borrowed, so Dispose leaves it open for its owner.
        /// </summary>
        public bool Initialize(VirtualDiskHandler handler, int volumeIndex)
        {
            try
            {
                _handler = handler;
                _ownsHandler = false;

                DiscUtils.LogicalVolumeInfo[] volumes;
                lock (handler.SyncRoot)
                {
                    volumes = handler.GetVolumeManager().GetLogicalVolumes();
                }
                if (volumeIndex < 0 || volumeIndex >= volumes.Length)
                    return false;

                _reader = new VirtualDiskFileSystemReader(_handler.SyncRoot);
                _reader.Open(volumes[volumeIndex]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Throws if not initialized. Otherwise walks the whole volume from "\\", assigning IDs as
        /// it goes, under a synthetic "ROOT" node.
        /// </summary>
        public FileTree BuildFileTree()
        {
            if (_reader == null)
                throw new InvalidOperationException("VhdImageFileSystem not initialized.");

            FileTree root = new FileTree { Name = "ROOT" };
            BuildTreeRecursive("\\", root);
            return root;
        }

        /// <summary>
        /// A parentObjectId of -1 means the volume root, and an unknown ID yields an empty list.
        /// For example, the first call with -1 on a fresh instance numbers the root entries 1, 2, 3
        /// in the reader's order.
        /// </summary>
        public IReadOnlyList<(long objectId, VirtualDiskFileEntry entry)> GetDirectoryEntries(long parentObjectId)
        {
            if (_reader == null)
                throw new InvalidOperationException("VhdImageFileSystem not initialized.");

            string path = parentObjectId == -1 ? "\\" : GetPathForObjectId(parentObjectId);
            if (path == null)
                return Array.Empty<(long, VirtualDiskFileEntry)>();

            var result = new List<(long, VirtualDiskFileEntry)>();
            foreach (VirtualDiskFileEntry entry in _reader.GetEntries(path))
            {
                result.Add((GetOrAssignObjectId(entry.FullPath), entry));
            }
            return result;
        }

        /// <summary>
        /// Returns 0 on success, 2 when the ID is unknown or no reader is open, and 1 when
        /// extraction throws. In the error cases, LastError holds the message, with the inner
        /// exception's message appended if there is one. The destination is a directory, and the
        /// file keeps its own name.
        /// </summary>
        public override uint ExtractFile(long objectId, string destination)
        {
            LastError = null;
            try
            {
                string path = GetPathForObjectId(objectId);
                if (_reader != null && path != null)
                {
                    string destinationFile = System.IO.Path.Combine(destination, System.IO.Path.GetFileName(path));
                    _reader.ExtractFile(path, destinationFile);
                    return 0;
                }
                LastError = $"Object {objectId} is not known in this volume.";
                return 2;
            }
            catch (Exception ex)
            {
                Exception? inner = ex.InnerException;
                LastError = inner != null ? ex.Message + " " + inner.Message : ex.Message;
                return 1;
            }
        }

        public string? LastError { get; private set; }

        /// <summary>
        /// Locking _objectIdToPath guards both maps and _nextObjectId.
        /// </summary>
        public string? GetPathForObjectId(long objectId)
        {
            lock (_objectIdToPath)
            {
                return _objectIdToPath.TryGetValue(objectId, out string? path) ? path : null;
            }
        }

        /// <summary>
        /// A path that is already known keeps its ID, and matching ignores case, so "\\A.TXT" and
        /// "\\a.txt" share one ID.
        /// </summary>
        private long GetOrAssignObjectId(string path)
        {
            lock (_objectIdToPath)
            {
                if (!_pathToObjectId.TryGetValue(path, out long id))
                {
                    id = _nextObjectId++;
                    _pathToObjectId[path] = id;
                    _objectIdToPath[id] = path;
                }
                return id;
            }
        }

        /// <summary>
        /// An exception while listing or walking this directory stops its remaining entries
        /// silently; nodes already added stay in the tree. Subdirectories catch their own failures.
        /// </summary>
        private void BuildTreeRecursive(string path, FileTree parent)
        {
            try
            {
                IReadOnlyList<VirtualDiskFileEntry> entries = _reader!.GetEntries(path);
                foreach (VirtualDiskFileEntry entry in entries)
                {
                    long objectId = GetOrAssignObjectId(entry.FullPath);
                    FileTree nft = new FileTree
                    {
                        Name = entry.Name,
                        Parent = parent,
                        Entry = ToNativeEntry(entry, objectId)
                    };
                    parent.Children.Add(nft);

                    if (entry.IsDirectory)
                        BuildTreeRecursive(entry.FullPath, nft);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Files get UnknownFileSystemFlag as their type, and a negative length is clamped to 0.
        /// Each timestamp stays 0 if converting it to a file time throws, for example when the date
        /// is before the file time range.
        /// </summary>
        private static DiskImageEAL.FILESYSTEM_ENTRY ToNativeEntry(VirtualDiskFileEntry entry, long objectId)
        {
            var e = new DiskImageEAL.FILESYSTEM_ENTRY
            {
                llObjectID = objectId,
                uiFileType = entry.IsDirectory
                    ? DiskImageEAL.FileSystemEntryType.IsDirectory
                    : DiskImageEAL.FileSystemEntryType.UnknownFileSystemFlag,
                ullFileSize = (ulong)Math.Max(0L, entry.Length)
            };

            try { e.llCreationTime = entry.CreationTimeUtc.ToFileTimeUtc(); } catch { }
            try { e.llWriteTime = entry.LastWriteTimeUtc.ToFileTimeUtc(); } catch { }
            try { e.llLastAccessTime = entry.LastAccessTimeUtc.ToFileTimeUtc(); } catch { }

            return e;
        }

        /// <summary>
        /// Releasing the reader and an owned handler happens once, but base.Dispose runs on every
        /// call.
        /// </summary>
        public override void Dispose()
        {
            if (!_disposed)
            {
                _reader?.Dispose();
                _reader = null;

                if (_ownsHandler)
                {
                    _handler?.Dispose();
                    _handler = null;
                }

                _handlerOwner = null;
                _disposed = true;
            }
            base.Dispose();
        }

        private readonly Dictionary<long, string> _objectIdToPath = new Dictionary<long, string>();
        /// <summary>
        /// Lookup by path ignores case, while _objectIdToPath keeps the spelling seen first.
        /// </summary>
        private readonly Dictionary<string, long> _pathToObjectId = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private long _nextObjectId = 1;
    }
}
