/*
 * Opens a backup file through the native engine and exposes its metadata, parent chain, drive and
 * volume lists, backup set and file contents. Create is the only way to build an instance, and it
 * yields null when the engine returns no handle. The content tree is opened lazily on the first
 * call that needs it. Entry loading, tree building and extraction all share it through the one
 * BackupFileSystem field. BackupEntry holds one parsed row of the '|'-separated content strings.
 * Dispose or the finalizer frees the native handles once, and after that the tree can no longer be
 * opened.
 */
using MelsaRa.DiskImage.EAL.Lib.Support;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace MelsaRa.DiskImage.EAL.Lib
{
    // The entries in the file system represent all content of the backup.
    // To check what they represent check the index structure for enclosed data
    public class BackupEntry
    {
        public string Name { get; set; } = string.Empty;
        public DiskImageEAL.FileSystemEntryType EntryType { get; set; } = DiskImageEAL.FileSystemEntryType.UnknownFileSystemFlag;
        public ulong FileSize { get; set; } = 0;

        public DateTime CreationTime
        {
            get => _dCreationTime;
            set => _dCreationTime = value;
        }
        public DateTime LastAccessTime
        {
            get => _dLastAccessTime;
            set => _dLastAccessTime = value;
        }
        public DateTime WriteTime
        {
            get => _dWriteTime;
            set => _dWriteTime = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime _dCreationTime = default(DateTime);
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime _dLastAccessTime = default(DateTime);
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime _dWriteTime = default(DateTime);

        /// <summary>
        /// Identifier passed to ExtractFile to extract this entry; it stays 0 when the source row
        /// had fewer than seven fields.
        /// </summary>
        public long ObjectID { get; set; } = 0;
    }

    /// <summary>
    /// Holds the backup file name used to open the content tree, and the shared lock this code
    /// takes whenever it creates or frees native handles.
    /// </summary>
    public class BaseInformation
    {
        protected internal string Filename = string.Empty;

        public BaseInformation()
        { }

        // All calls to the library must be serialized, since the timewalk library is not thread safe
        // The libsbsys was tested with overlapping requests from multiple threads and not perfomed
        // well. There was no chance to make it fully thread safe in time.
        protected internal static readonly object EALLock = new();
    };

    public class BackupInformation: BaseInformation, IDisposable
    {
        /// <summary>
        /// Set on the first Release, so later Dispose or finalizer calls do nothing and
        /// InitFiletreeIfNeccessary refuses to reopen the tree.
        /// </summary>
        bool _released = false;
        /// <summary>
        /// Becomes true only after LoadEntries has read the content list; while it is false,
        /// GetBackupEntry retries the load on each call.
        /// </summary>
        private bool entriesLoaded = false;

        private List<string> BackupEntries = new();

        internal IntPtr backupInformation = IntPtr.Zero;


        /// <summary>
        /// Created empty; InitFiletreeIfNeccessary fills in its handle, and its own Dispose or
        /// finalizer frees it.
        /// </summary>
        private BackupFileSystem FileSystem = new();

        private BackupInformation(string filename)
        {
            // Opening the backup takes EALLock, so it never overlaps a native free made under the
            // same lock.
            lock(EALLock)
            {
                backupInformation = DiskImageEAL.GetBackupInformation(DiskImageEAL.backupInterface, filename);
            }
            Filename = filename;
        }

        /// <summary>
        /// When the engine cannot open the file this returns null rather than an object with a zero
        /// handle; the rejected instance is left to its finalizer, whose Release skips the zero
        /// handle.
        /// </summary>
        public static BackupInformation? Create(string filename)
        {
            var result = new BackupInformation(filename);
            if (result.backupInformation == IntPtr.Zero)
                return null;
            return result;
        }

        ~BackupInformation()
        { Release(false); }

        public void Dispose()
        {
            Release(true);
            GC.SuppressFinalize(this);
        }
        // Memory will be freed here
        private void Release(bool disposing)
        {
            if (_released) { return; }
            _released = true;

            // The file system is another managed object, so it is disposed only on the Dispose
            // path; during finalization it runs its own finalizer instead.
            if (disposing)
            {
                FileSystem.Dispose();
            }

            // Zeroing the field inside the lock keeps the freed handle from being passed to the
            // engine again.
            if (backupInformation != IntPtr.Zero)
            {
                lock (EALLock)
                {
                    DiskImageEAL.FreeEalPointer(backupInformation);
                    backupInformation = IntPtr.Zero;
                }
            }
        }

        public string GetBackupCreationDate()
        {
            // The engine writes the text into this caller-supplied 2048-character buffer; the
            // user, computer and comments getters follow the same pattern.
            var sb = new StringBuilder(2048);
            DiskImageEAL.GetBackupCreationDate(backupInformation, sb);

            return sb.ToString();
        }
        public string GetBackupCreationUser()
        {
            var sb = new StringBuilder(2048);
            DiskImageEAL.GetBackupCreationUser(backupInformation, sb);
            return sb.ToString();
        }
        public string GetBackupCreationComputer()
        {
            var sb = new StringBuilder(2048);
            DiskImageEAL.GetBackupCreationComputer(backupInformation, sb);
            return sb.ToString();
        }
        public string GetBackupComments()
        {
            var sb = new StringBuilder(2048);
            DiskImageEAL.GetBackupComments(backupInformation, sb);
            return sb.ToString();
        }

        public bool IsIncrementalBackup()
        {
            return DiskImageEAL.IsIncrementalBackup(backupInformation);
        }

        public IEnumerable<string> GetBackupParentList()
        {
            var list = new List<string>();

            // A backup that is not incremental has no parents, so the list is returned empty
            // without asking the engine.
            if (!IsIncrementalBackup())
                return list;

            var parentListPtr = DiskImageEAL.GetParentBackupList(backupInformation);
            if ( parentListPtr == IntPtr.Zero ) return list;

            try
            {
                // The size is read from the native list on every pass, and the finally block frees
                // the list even if a read throws.
                for (ulong i = 0; i < DiskImageEAL.GetStringListSize(parentListPtr); i++)
                {
                    var sb = new StringBuilder(2048);
                    DiskImageEAL.GetStringFromList(parentListPtr, i, sb);
                    list.Add(sb.ToString());
                }
            }
            finally { DiskImageEAL.TryFreeStringList(parentListPtr); }

            return list;
        }

        // Preloads all Entries
        public int LoadEntries()
        {
            // Returns 0 without setting entriesLoaded when the tree cannot be opened or yields no
            // contents, so a later GetBackupEntry tries again.
            if (!InitFiletreeIfNeccessary()) return 0;

            var entries = DiskImageEAL.GetBackupContents(FileSystem.fileSystem);

            if ( entries == IntPtr.Zero ) return 0;

            try
            {
                // Rows are appended to BackupEntries, and the return value is the total count held
                // after appending.
                var list = new StringList(entries);
                for (ulong i = 0; i < list.GetStringListSize(); i++)
                    BackupEntries.Add(list.GetStringFromList(i));
            }
            finally { DiskImageEAL.TryFreeStringList(entries); }

            entriesLoaded = true;
            return BackupEntries.Count;
        }

        /// <summary>
        /// Loads the rows on first use, then parses the row at index; an index at or past the count
        /// gives null.
        /// </summary>
        public BackupEntry? GetBackupEntry(int index)
        {
            if (!entriesLoaded)
                LoadEntries();

            if (index >= BackupEntries.Count)
                return null;

            // The string in the list consists of:
            // 0 sName, 1 llCreationTime, 2 llLastAccessTime, 3 llWriteTime,
            // 4 ulEntryFlags, 5 ullSize, 6 objectID

            string element = BackupEntries[index];

            // Example: the row "a.txt|t1|t2|t3|f|1024|42" splits into seven fields, giving
            // FileSize 1024 and ObjectID 42; t1 to t3 are read as Windows file times by
            // DateTime.FromFileTime, and f is cast to FileSystemEntryType.
            string[] values = element.Split('|');

            BackupEntry result;
            // A row with fewer than seven fields fills only Name and keeps the defaults for every
            // other property.
            if (values.Length < 7)
            {
                result = new BackupEntry
                {
                    Name = values[0]
                };
            }
            else
            {
                result = new BackupEntry
                {
                    Name = values[0],
                    CreationTime = DateTime.FromFileTime(Convert.ToInt64(values[1])),
                    LastAccessTime = DateTime.FromFileTime(Convert.ToInt64(values[2])),
                    WriteTime = DateTime.FromFileTime(Convert.ToInt64(values[3])),
                    EntryType = (DiskImageEAL.FileSystemEntryType)Convert.ToUInt32(values[4]),
                    FileSize = Convert.ToUInt64(values[5]),
                    ObjectID = Convert.ToInt64(values[6])
                };
            };
            return result;
        }

        public BackupDriveList GetBackupDriveList()
        {
            return new BackupDriveList(this);
        }

        public BackupDriveVolumeList GetBackupVolumeList()
        {
            return new BackupDriveVolumeList(this);
        }

        public ulong GetDiskCount()
        {
            return DiskImageEAL.GetBackupDiskCount(backupInformation);
        }

        public BackupSet? GetBackupSet()
        {
            if (backupInformation == IntPtr.Zero)
                return null;

            var backupSet = DiskImageEAL.GetBackupSetFromInformation(backupInformation);
            // Returns null both when this object has been released and when the engine has no
            // backup set for the backup.
            return backupSet == IntPtr.Zero ? null : new BackupSet(backupSet);
        }

        /// <summary>
        /// Opens the content tree only once, so a password given after the tree exists is ignored;
        /// a null password is sent as an empty string.
        /// </summary>
        private bool InitFiletreeIfNeccessary(SecureString? password = null)
        {
            if (_released) return false;

            if ( FileSystem.fileSystem == IntPtr.Zero )
            {
                FileSystem.fileSystem = DiskImageEAL.GetBackupContentFileTree(
                    DiskImageEAL.backupInterface, Filename, (password != null ? SecureStringEx.ConvertToString(password) : null) ?? "");
            }

            return ( FileSystem.fileSystem != IntPtr.Zero);
        }

        public FileTree? GetFileTree(SecureString? password = null)
        {
            if (!InitFiletreeIfNeccessary(password)) return null;

            // The entry struct is copied out, then its UTF-16 name is read from ulNameOffset bytes
            // past the entry start; usNameLength counts bytes, so 20 gives 10 characters.
            var rootHandleptr = DiskImageEAL.GetBackupFileTreeRootEntry(FileSystem.fileSystem);
            var rootEntry = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(rootHandleptr);
            var gpsPtr = new nint(rootHandleptr.ToInt64() + rootEntry.ulNameOffset);
            string name = Marshal.PtrToStringUni(gpsPtr, rootEntry.usNameLength / 2);

            // The native root entry is freed only after both the struct and its name have been
            // copied.
            Marshal.FreeHGlobal(rootHandleptr);

            // A synthetic node named ROOT sits above the real root, so ProcessSibling can attach
            // the root's siblings beside it.
            FileTree rootDir = new FileTree
            {
                Name = "ROOT",
            };

            var rootElement = new FileTree
            {
                Name = name,
                Parent = rootDir,
                Entry = rootEntry
            };

            rootDir.Children.Add(rootElement);

            // Children are filled in under the real root first; then any entries that follow the
            // root in the sibling chain are added under ROOT.
            FileSystem.ProcessChildren(rootEntry.llObjectID, ref rootElement);
            FileSystem.ProcessSibling(rootEntry.llObjectID, ref rootDir);

            return rootDir;
        }

        public bool ExtractFile(long objectId, string destination)
        {
            if (!InitFiletreeIfNeccessary()) return false;

            uint result = FileSystem.ExtractFile(objectId, destination);
            // The file system returns 0 on success, so any other code, including the
            // invalid-handle code, maps to false.
            return (result == 0);
        }

        public ulong GetFileAndFolderCount()
        {
            if (!InitFiletreeIfNeccessary()) return 0;

            return DiskImageEAL.GetFileAndFolderCount(FileSystem.fileSystem);
        }

        /// <summary>
        /// Extracts the ids in order and stops at the first nonzero result; true means every id
        /// succeeded, and an empty sequence gives true.
        /// </summary>
        public bool ExtractFiles(IEnumerable<long> objectIds, string destination)
        {
            if (!InitFiletreeIfNeccessary()) return false;

            uint numberOfObjects = 0;
            foreach (var objectId in objectIds) 
            { 
                numberOfObjects = FileSystem.ExtractFile(objectId, destination);
                if ( numberOfObjects != 0 )
                { break; }
            }
            return (numberOfObjects == 0);
        }

        /// <summary>
        /// Hands out the shared file system, which this object still owns and frees on Dispose;
        /// returns null when the tree cannot be opened.
        /// </summary>
        public BackupFileSystem? GetFileSystem(SecureString? password = null)
        {
            return (InitFiletreeIfNeccessary(password)) ? FileSystem : null;
        }

        public DiskImageEAL.EncryptionTypes GetEncryptionType()
        {
            // The engine's numeric result is cast directly to EncryptionTypes.
            return (DiskImageEAL.EncryptionTypes) DiskImageEAL.GetBackupEncryptionType(backupInformation);
        }
    }
}
