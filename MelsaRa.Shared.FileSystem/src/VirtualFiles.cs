/*
 * Lists the entries of one folder on a virtual volume, one per Find call, from one of two sources
 * chosen at construction. Without read-ahead, the first call opens the volume's database, loads
 * the folder's children into a stack and closes the database, and later calls pop from that stack.
 * With read-ahead, one MemoryDatabase per root volume is loaded once and shared by all instances
 * through a static dictionary under a lock. It is walked by folder id and a running index until
 * ReleaseMemoryDatabase removes it.
 */
using MelsaRa.Shared.FileSystem.Database;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.Shared.FileSystem
{
    public class VirtualFiles : IDisposable
    {
        private readonly AbstractObject Parent;

        /// <summary>
        /// Stays null until the first file-database Find. If ReadFolder returns null, the field
        /// stays null and the database is opened again on the next call.
        /// </summary>
        private Stack<VirtualFile> VirtualFileList = null;
        /// <summary>
        /// -1 means the folder is not yet resolved on the memory path. If resolution again gives a
        /// negative id, the next call resolves it again and restarts the index at 0.
        /// </summary>
        private long FolderID = -1;
        private int FileIndex = 0;
        /// <summary>
        /// Shared across all instances and threads and keyed by volume; an entry stays until
        /// ReleaseMemoryDatabase removes it.
        /// </summary>
        private static ConcurrentDictionary<AbstractVolume, MemoryDatabase> MemoryDatabases = new ConcurrentDictionary<AbstractVolume, MemoryDatabase>();

        private readonly bool ReadAhead;

        private bool Disposed = false;

        public VirtualFiles(AbstractObject parent, bool readAhead)
        {
            Parent = parent;
            ReadAhead = readAhead;
        }

        ~VirtualFiles()
        {
            Dispose(false);
        }

        public VirtualFile Find()
        {
            return ReadAhead ? FindMemoryDatabase() : FindFileDatabase();
        }

        private VirtualFile FindFileDatabase()
        {
            if (VirtualFileList == null)
            {
                if ((Parent != null) && (Parent.RootVolume != null) && !string.IsNullOrEmpty(Parent.RootVolume.DatabasePath))
                {
                    using (FileDatabase fileDatabase = new FileDatabase(Parent.RootVolume.DatabasePath))
                    {
                        VirtualFileList = fileDatabase.ReadFolder(Parent.FullPath);
                    }
                }
            }
            VirtualFile virtualFile = null;
            // An empty or missing stack yields null, which callers treat as the end of the
            // listing.
            if (VirtualFileList?.Count > 0)
            {
                virtualFile = VirtualFileList.Pop();
            }
            return virtualFile;
        }

        /// <summary>
        /// Opens the parent's volume database only for this lookup. Returns null when the parent
        /// has no root volume or no database path.
        /// </summary>
        public static VirtualFile FindOneFile(string fullPath, AbstractObject parent)
        {
            if ((parent != null) && (parent.RootVolume != null) && !string.IsNullOrEmpty(parent.RootVolume.DatabasePath))
            {
                using (FileDatabase fileDatabase = new FileDatabase(parent.RootVolume.DatabasePath))
                {
                    return fileDatabase.FindOneFile(fullPath);
                }
            }
            else
            {
                return null;
            }

        }

        private VirtualFile FindMemoryDatabase()
        {
            MemoryDatabase memoryDatabase = null;

            // The lock makes the lookup, load and add one step, so two instances on the same
            // volume cannot both read it into memory.
            lock (MemoryDatabasesLock)
            {
                if (Parent?.RootVolume != null)
                {
                    if (!MemoryDatabases.TryGetValue(Parent.RootVolume, out memoryDatabase))
                    {
                        memoryDatabase = new MemoryDatabase(Parent.RootVolume);
                        memoryDatabase.ReadToMemory();
                        MemoryDatabases.TryAdd(Parent.RootVolume, memoryDatabase);
                    }
                }
            }

            if ((memoryDatabase != null) && (FolderID < 0))
            {
                FolderID = memoryDatabase.ReadFolder(Parent?.FullPath);
                FileIndex = 0;
            }
            // FileIndex advances on every call, even one that returns null, so each instance walks
            // its folder's entries once, in order.
            VirtualFile virtualFile = memoryDatabase?.ReadFile(FolderID, FileIndex++);

            return virtualFile;
        }

        /// <summary>
        /// Removes and disposes the shared copy for a volume; the next read-ahead Find on that
        /// volume loads a fresh copy.
        /// </summary>
        public static void ReleaseMemoryDatabase(AbstractVolume abstractVolume)
        {
            lock (MemoryDatabasesLock)
            {
                if (MemoryDatabases.TryRemove(abstractVolume, out MemoryDatabase memoryDatabase))
                {
                    memoryDatabase?.Dispose();
                }
            }
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Disposed) return;
            if (disposing)
            {
                // Only the stack is dropped; there is no database handle to close, because
                // FindFileDatabase disposes its FileDatabase right after reading.
                if (VirtualFileList != null)
                {
                    VirtualFileList = null;
                }
            }
            Disposed = true;
        }

        #endregion

        #region AutoFindMemoryDatabases

        /// <summary>
        /// Guards MemoryDatabases in both FindMemoryDatabase and ReleaseMemoryDatabase.
        /// </summary>
        private static readonly object MemoryDatabasesLock = new object();

        #endregion
    }
}
