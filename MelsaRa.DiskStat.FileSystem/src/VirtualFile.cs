/*
 * Provides the record for a stored file or folder, and an enumerator that hands out a folder's
 * children one per Find call. Without read-ahead, the first call opens the volume's database file,
 * loads the whole listing into a stack and closes the file; later calls pop from that stack. With
 * read-ahead, one MemoryDatabase per volume is loaded on first use and shared through a static
 * dictionary. Each enumerator then reads it by folder id and a running index until
 * ReleaseMemoryDatabase removes it.
 */
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Logging;
using System.Collections.Concurrent;

namespace MelsaRa.DiskStat.FileSystem
{
    public class VirtualFile
    {
        public string ParentFolderFullname { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DateTime LastWriteTime { get; set; }
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// Path.Combine returns Name alone when ParentFolderFullname is empty, which it is for
        /// entries built by FileDatabase.
        /// </summary>
        public string FullPath => Path.Combine(ParentFolderFullname, Name);
        public string RootPath => Path.GetPathRoot(FullPath);
        public string LogicalDiskVolume => FileOps.RemoveLastDirectorySeparator(RootPath);
        public long Size { get; set; } = 0;
        public long SizeOnDisk { get; set; } = 0;
        public FileAttributes FileAttributes { get; set; }
        /// <summary>
        /// AbstractFilesDb uses this flag to choose between a directory object and a file object.
        /// </summary>
        public bool IsDirectory => FileAttributes.HasFlag(FileAttributes.Directory);
    }

    public class VirtualFiles : IDisposable
    {
        /// <summary>
        /// Static, so a loaded volume stays in memory across enumerators; ReleaseMemoryDatabase is
        /// the only code that removes an entry.
        /// </summary>
        private static ConcurrentDictionary<AbstractVolume, FileSystem.Database.MemoryDatabase> MemoryDatabases = new();
        private static readonly object MemoryDatabasesLock = new object();

        private readonly AbstractObject Parent;
        private readonly bool ReadAhead;

        private Stack<VirtualFile>? VirtualFileList;
        private int FileIndex;

        /// <summary>
        /// -1 means the folder id has not been looked up yet; FindMemoryDatabase looks it up once
        /// per instance.
        /// </summary>
        private long FolderID = -1;

        private bool Disposed;

        public VirtualFiles(AbstractObject parent, bool readAhead)
        {
            Parent = parent;
            ReadAhead = readAhead;
        }

        ~VirtualFiles()
        {
            Dispose(false);
        }

        public VirtualFile? Find()
        {
            if (!ReadAhead)
            {
                return FindFileDatabase();
            }
            else
            {
                return FindMemoryDatabase();
            }
        }

        private VirtualFile? FindFileDatabase()
        {
            // The listing is loaded once, so an empty stack afterwards ends the enumeration; with
            // no database path, nothing is returned.
            if (VirtualFileList == null && Parent != null && Parent.RootVolume != null && !string.IsNullOrEmpty(Parent.RootVolume.DatabasePath))
            {
                using var database = new FileSystem.Database.FileDatabase(Parent.RootVolume.DatabasePath);
                VirtualFileList = database.ReadFolder(Parent.FullPath);
            }

            VirtualFile? nextFile = null;
            if ((VirtualFileList?.Count ?? 0) > 0)
            {
                nextFile = VirtualFileList!.Pop();
            }

            return nextFile;
        }

        /// <summary>
        /// Looks up one file by full path in the parent volume's database, opening and closing the
        /// file for this single call; returns null when no database path is set.
        /// </summary>
        public static VirtualFile? FindOneFile(string fullPath, AbstractObject parent)
        {
            VirtualFile? virtualFile = null;

            if (parent != null && parent.RootVolume != null && !string.IsNullOrEmpty(parent.RootVolume.DatabasePath))
            {
                using FileSystem.Database.FileDatabase database = new FileSystem.Database.FileDatabase(parent.RootVolume.DatabasePath);
                virtualFile = database.FindOneFile(fullPath);
            }
            else
            {
                return null;
            }

            return virtualFile;
        }

        private VirtualFile? FindMemoryDatabase()
        {
            Database.MemoryDatabase? memoryDatabase = null;

            // The lock covers the whole check-and-load, so two enumerators on the same volume
            // cannot both read it into memory.
            lock(MemoryDatabasesLock)
            if (Parent?.RootVolume != null && !MemoryDatabases.TryGetValue(Parent.RootVolume, out memoryDatabase))
            {
                memoryDatabase = new Database.MemoryDatabase(Parent.RootVolume);
                memoryDatabase.ReadToMemory();

                MemoryDatabases.TryAdd(Parent.RootVolume, memoryDatabase);
            }

            if (memoryDatabase != null && FolderID < 0)
            {
                // Resolved once; FileIndex then rises by one per call, so the third Find reads
                // index 2.
                FolderID = memoryDatabase.ReadFolder(Parent?.FullPath);
                FileIndex = 0;
            }

            return memoryDatabase?.ReadFile(FolderID, FileIndex++);
        }

        /// <summary>
        /// Disposes the volume's memory copy; a later read-ahead Find on that volume loads it
        /// again.
        /// </summary>
        public static void ReleaseMemoryDatabase(AbstractVolume abstractVolume)
        {
            lock (MemoryDatabasesLock)
            if (MemoryDatabases.TryRemove(abstractVolume, out Database.MemoryDatabase? memoryDatabase))
            {
                memoryDatabase?.Dispose();
            }
        }

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only drops the loaded stack; a shared MemoryDatabase is left for ReleaseMemoryDatabase
        /// to dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }

            if (disposing)
            {
                // dispose managed objects
                if (VirtualFileList != null)
                {
                    VirtualFileList = null;
                }
            }

            Disposed = true;
        }
        #endregion
    }
}
