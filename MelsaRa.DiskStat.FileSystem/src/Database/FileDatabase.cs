/*
 * Reads and writes the analysis database. It has a volume table, a folder table whose rows point
 * to their parent by id (0 for the top level), and a file table keyed to its folder. Paths are
 * resolved to folder ids by a recursive query that rebuilds each folder's path from the top level
 * down. Listings, single-file lookups and the volume list come back as VirtualFile and
 * VirtualDrive objects. On the write side, InsertVolume creates the tables, and InsertFile stores
 * its parent through InsertFolder, which caches path-to-id pairs so each folder is stored once per
 * instance.
 */
using Microsoft.Data.Sqlite;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Logging;
using System.IO;

namespace MelsaRa.DiskStat.FileSystem.Database
{
    public class FileDatabase : DatabaseBase
    {
        /// <summary>
        /// Maps a folder's trimmed full path to its row id, for this instance only; InsertFolder
        /// relies on it to find parent ids and to avoid inserting a folder twice.
        /// </summary>
        private Dictionary<string, long> FolderMapping = new Dictionary<string, long>();

        public FileDatabase(string fullPath) : base(fullPath)
        {
        }

        /// <summary>
        /// Returns null for an empty name and an empty stack when the folder is not found.
        /// Otherwise it returns the subfolders followed by the files; because files are pushed
        /// last, Pop hands out all files before any subfolder.
        /// </summary>
        public Stack<VirtualFile>? ReadFolder(string? folderName)
        {
            if (string.IsNullOrEmpty(folderName))
            {
                return null;
            }

            var nodeList = new Stack<VirtualFile>();
            var folderID = ReadFolderID(folderName);

            // Ids of 0 or below mean no match, so no rows are read.
            if (folderID > 0)
            {
                ReadFolders(ref nodeList, folderID);
                ReadFiles(ref nodeList, folderID);
            }

            return nodeList;
        }

        /// <summary>
        /// Returns the folder's id, or 1 when the trimmed name is null or empty, without querying.
        /// It returns -1 when there is no connection or no folder matches.
        /// </summary>
        private long ReadFolderID(string? folderName)
        {
            if (Connection != null)
            {
                using var cmd = Connection.CreateCommand();
                var folderNameEx = FileOps.RemoveLastDirectorySeparator(folderName);

                if (folderNameEx != null && folderNameEx.Length > 0)
                {
                    var system = Path.DirectorySeparatorChar;
                    // Prefixing the separator gives the path the same form as those the query
                    // builds, which all begin with one.
                    folderNameEx = system + folderNameEx;
                    // The recursive query starts from a seed row ('', 0) and, at each step,
                    // appends a backslash and the child's name to its parent's path. For example,
                    // a top-level folder Docs gives \Docs and its child Work gives \Docs\Work; the
                    // row whose built path equals the parameter supplies the id.
                    cmd.CommandText = @"WITH RECURSIVE getpath(folderName, folderID) AS(VALUES('', 0) UNION ALL SELECT printf('%s\%s', folderName, folder.name), folder.id FROM folder as folder JOIN getpath ON folder.parentfolderid = getpath.folderID ) SELECT folderName, folderID FROM getpath WHERE folderName = @folderName;";
                    cmd.Parameters.AddWithValue("@folderName", folderNameEx);

                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return SafeGetLong(reader, "folderID");
                        }
                    }
                }
                else
                {
                    return 1;
                }
            }

            return -1;
        }

        /// <summary>
        /// Pushes one entry for each folder row whose parent is the given id. Folder rows have no
        /// sizes, so Size and SizeOnDisk stay 0. Whether an entry reads as a directory depends on
        /// the stored fileattributes value, because IsDirectory checks its Directory flag.
        /// </summary>
        private void ReadFolders(ref Stack<VirtualFile> virtualFileList, long folderID)
        {
            if (Connection != null)
            {
                using var cmd = Connection.CreateCommand();
                cmd.CommandText = @"SELECT * FROM folder WHERE parentfolderID = @folderID;";
                cmd.Parameters.AddWithValue("@folderID", folderID);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var nextFile = new VirtualFile()
                        {
                            Name = SafeGetString(reader, "name"),
                            CreationTime = SafeGetDateTime(reader, "createtime"),
                            LastWriteTime = SafeGetDateTime(reader, "lastwritetime"),
                            FileAttributes = (FileAttributes)(int)SafeGetLong(reader, "fileattributes"),
                        };

                        virtualFileList.Push(nextFile);
                    }
                }
            }
        }

        /// <summary>
        /// Pushes one entry with sizes and attributes for each file row of the given folder.
        /// </summary>
        private void ReadFiles(ref Stack<VirtualFile> virtualFileList, long folderID)
        {
            if (Connection != null)
            {
                using var cmd = Connection.CreateCommand();
                cmd.CommandText = @"SELECT * FROM file WHERE folderID = @folderID;";
                cmd.Parameters.AddWithValue("@folderID", folderID);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var nextFile = new VirtualFile()
                        {
                            Name = SafeGetString(reader, "name"),
                            CreationTime = SafeGetDateTime(reader, "createtime"),
                            LastWriteTime = SafeGetDateTime(reader, "lastwritetime"),
                            Size = SafeGetLong(reader, "size"),
                            SizeOnDisk = SafeGetLong(reader, "sizeondisk"),
                            FileAttributes = (FileAttributes)(int)SafeGetLong(reader, "fileattributes"),
                        };

                        virtualFileList.Push(nextFile);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the directory part of the path to a folder id with the same recursive query as
        /// ReadFolderID, then reads the file by name from that folder. It returns null for an empty
        /// path, a path with no directory part, no connection, or no matching folder or file.
        /// </summary>
        public VirtualFile? FindOneFile(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return null;
            }

            // Path.GetDirectoryName returns null for a root path, which skips the lookup.
            var folderName = Path.GetDirectoryName(fullPath);

            if (Connection != null && folderName != null)
            {
                using var cmd = Connection.CreateCommand();
                cmd.CommandText = @"WITH RECURSIVE getpath(folderName, folderID) AS(VALUES('', 0) UNION ALL SELECT printf('%s\%s', folderName, folder.name), folder.id FROM folder as folder JOIN getpath ON folder.parentfolderid = getpath.folderID ) SELECT folderName, folderID FROM getpath WHERE folderName = @folderName;";
                // Built the same way as in ReadFolderID: a leading separator followed by the
                // trimmed directory.
                cmd.Parameters.AddWithValue("@folderName", Path.DirectorySeparatorChar + FileOps.RemoveLastDirectorySeparator(folderName));

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        var folderID = SafeGetLong(reader, "folderID");
                        var name = Path.GetFileName(fullPath);

                        return ReadOneFile(folderID, name);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first file row in the folder with that name, or null. The name column is
        /// declared COLLATE NOCASE, so the comparison ignores ASCII case.
        /// </summary>
        private VirtualFile? ReadOneFile(long folderID, string name)
        {
            VirtualFile? file = null;

            if (Connection != null)
            {
                using var cmd = Connection.CreateCommand();
                cmd.CommandText = @"SELECT * FROM file WHERE folderID = @folderID AND name = @name;";
                cmd.Parameters.AddWithValue("@folderID", folderID);
                cmd.Parameters.AddWithValue("@name", name);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        file = new VirtualFile()
                        {
                            Name = SafeGetString(reader, "name"),
                            CreationTime = SafeGetDateTime(reader, "createtime"),
                            LastWriteTime = SafeGetDateTime(reader, "lastwritetime"),
                            Size = SafeGetLong(reader, "size"),
                            SizeOnDisk = SafeGetLong(reader, "sizeondisk"),
                            FileAttributes = (FileAttributes)(int)SafeGetLong(reader, "fileattributes"),
                        };
                    }
                }
            }

            return file;
        }

        /// <summary>
        /// Reads every volume row into a VirtualDrive. The isready column and the database path are
        /// not read here, so IsReady stays false and DatabasePath stays empty until a caller sets
        /// it, as LoadOneDrive does.
        /// </summary>
        public List<VirtualDrive> FindVolumes()
        {
            Internals.Log?.Debug("FindVolumes");

            var result = new List<VirtualDrive>();

            if (Connection != null)
            {
                using var cmd = Connection.CreateCommand();
                cmd.CommandText = "SELECT * FROM volume;";
                cmd.CommandType = System.Data.CommandType.Text;
                using SqliteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var nextDrive = new VirtualDrive()
                    {
                        Name = SafeGetString(reader, "name"),
                        VolumeLabel = SafeGetString(reader, "volumelabel"),
                        TotalSize = SafeGetLong(reader, "totalsize"),
                        AvailableFreeSpace = SafeGetLong(reader, "availablefreespace"),
                        DriveType = (DriveType)(int)SafeGetLong(reader, "drivetype"),
                        NetworkShare = SafeGetString(reader, "networkshare"),
                        NetworkPath = SafeGetString(reader, "networkpath"),
                        SerialNo = SafeGetString(reader, "serialno"),
                        MachineName = SafeGetString(reader, "machinename"),
                        DateCreated = SafeGetDateTime(reader, "date_created")
                    };
                    result.Add(nextDrive);
                }
            }

            return result;
        }

        /// <summary>
        /// IF NOT EXISTS lets this run before each volume insert without failing when the table
        /// already exists.
        /// </summary>
        private void CreateVolumeTable()
        {
            if (Connection != null)
            {
                using var cmd = Connection.CreateCommand();

                cmd.CommandText = "CREATE TABLE IF NOT EXISTS volume(id INTEGER PRIMARY KEY, " +
                    "name TEXT COLLATE NOCASE, volumelabel TEXT COLLATE NOCASE, serialno TEXT COLLATE NOCASE, machinename TEXT COLLATE NOCASE, " +
                    "date_created DATETIME, date_lastmodified DATETIME, " +
                    "drivetype INTEGER, isready INTEGER, totalsize INTEGER, availablefreespace INTEGER, " +
                    "networkshare TEXT COLLATE NOCASE, networkpath TEXT COLLATE NOCASE " + ");";

                cmd.ExecuteNonQuery();
            }
        }

        private void CreateFolderAndFilesTables()
        {
            if (Connection != null)
            {
                using var cmd = Connection.CreateCommand();

                cmd.CommandText = "CREATE TABLE IF NOT EXISTS folder(id INTEGER PRIMARY KEY, " +
                    "parentfolderid INTEGER NOT NULL," +
                    "name TEXT COLLATE NOCASE, createtime DATETIME, lastwritetime DATETIME, fileattributes INTEGER " +
                    ");";
                cmd.ExecuteNonQuery();

                // This index serves the child lookups in ReadFolders and each step of the
                // recursive path query.
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS folder_parentfolderid ON folder(parentfolderid);";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE TABLE IF NOT EXISTS file(id INTEGER PRIMARY KEY, " +
                    "folderid INTEGER NOT NULL," +
                    "name TEXT COLLATE NOCASE, createtime DATETIME, lastwritetime DATETIME, size INTEGER, sizeondisk INTEGER, fileattributes INTEGER, " +
                    "FOREIGN KEY (folderid) REFERENCES folder (id)" +
                    ");";

                cmd.ExecuteNonQuery();

                // If a transaction is open, it is committed so the new tables are in committed
                // state, and a fresh one is started for the rows that follow. With no open
                // transaction the statements ran in autocommit and nothing more is done.
                if (Commit())
                {
                    BeginTransaction();
                }
            }
        }

        /// <summary>
        /// Ensures all three tables exist, then adds one new volume row on each call. A null volume
        /// or a missing connection does nothing.
        /// </summary>
        public void InsertVolume(AbstractVolume volume)
        {
            if (Connection != null && volume != null)
            {
                CreateVolumeTable();
                CreateFolderAndFilesTables();

                using var cmd = Connection.CreateCommand();
                cmd.CommandText = "INSERT INTO volume (name, volumelabel, serialno, machinename, drivetype, isready, totalsize, availablefreespace, networkshare, networkpath, date_created) VALUES (@name, @volumelabel, @serialno, @machinename, @drivetype, "
                    + "@isready, @totalsize, @availablefreespace, @networkshare, @networkpath, @date_created) RETURNING id";

                cmd.Parameters.AddWithValue("@name", volume.Name);
                cmd.Parameters.AddWithValue("@volumelabel", volume.VolumeLabel);
                cmd.Parameters.AddWithValue("@serialno", volume.SerialNo);
                cmd.Parameters.AddWithValue("@machinename", volume.MachineName);
                cmd.Parameters.AddWithValue("@drivetype", volume.DriveType);
                cmd.Parameters.AddWithValue("@isready", volume.IsReady);
                cmd.Parameters.AddWithValue("@totalsize", volume.TotalSize);
                cmd.Parameters.AddWithValue("@availablefreespace", volume.AvailableFreeSpace);
                cmd.Parameters.AddWithValue("@networkshare", volume.NetworkShare);
                cmd.Parameters.AddWithValue("@networkpath", volume.NetworkPath);
                cmd.Parameters.AddWithValue("@date_created", volume.DateCreated);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stores a file under its parent folder, inserting that folder first through InsertFolder
        /// if this instance has not stored it yet. When the folder id is not positive, the file is
        /// skipped.
        /// </summary>
        public void InsertFile(AbstractFile file, AbstractObject parent)
        {
            if (Connection != null && file != null && parent != null)
            {
                using var cmd = Connection.CreateCommand();

                var parentFolderID = InsertFolder(parent);
                if (parentFolderID > 0)
                {
                    cmd.CommandText = "INSERT INTO file (folderid, name, createtime, lastwritetime, size, sizeondisk, fileattributes) VALUES (@folderid, @name, @createtime, @lastwritetime, @size, @sizeondisk, @fileattributes) RETURNING id";
                    
                    cmd.Parameters.AddWithValue("@folderid", parentFolderID);
                    cmd.Parameters.AddWithValue("@name", file.Name);
                    cmd.Parameters.AddWithValue("@createtime", file.CreationTime);
                    cmd.Parameters.AddWithValue("@lastwritetime", file.LastWriteTime);
                    cmd.Parameters.AddWithValue("@size", file.Size);
                    cmd.Parameters.AddWithValue("@sizeondisk", file.SizeOnDisk);
                    cmd.Parameters.AddWithValue("@fileattributes", file.FileAttributes);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the row id for the folder's trimmed full path, inserting a row only the first
        /// time this instance sees the path. It returns -1 for a null folder, a null trimmed path
        /// or parent path, no connection, or no id returned.
        /// </summary>
        public long InsertFolder(AbstractObject? folder)
        {
            if (folder == null)
            {
                return -1;
            }

            var fullPath = FileOps.RemoveLastDirectorySeparator(folder.FullPath);
            if (fullPath == null)
            {
                return -1;
            }

            if (FolderMapping.ContainsKey(fullPath))
            {
                return FolderMapping[fullPath];
            }

            var parentPath = FileOps.RemoveLastDirectorySeparator(FileOps.GetParent(folder.FullPath));
            if (parentPath == null)
            {
                return -1;
            }

            // A parent not yet stored by this instance gets 0, the top-level marker the path query
            // starts from, so parents must be inserted before their children. For example, after
            // folder A is stored with id 5, a child of A gets parentfolderid 5, whereas a child
            // stored before A gets 0.
            long parentFolderID = 0;

            if (FolderMapping.ContainsKey(parentPath))
            {
                parentFolderID = FolderMapping[parentPath];
            }

            if (Connection != null)
            {
                using var cmd = Connection.CreateCommand();

                // Folder objects carry times and attributes through AbstractFile. Anything else is
                // stored with only its trimmed name, or an empty name when that is null.
                if (folder != null && folder.IsFolder)
                {
                    cmd.CommandText = "INSERT INTO folder (parentfolderid, name, createtime, lastwritetime, fileattributes) VALUES (@parentfolderid, @name, @createtime, @lastwritetime, @fileattributes) RETURNING id";

                    cmd.Parameters.AddWithValue("@name", folder.Name);
                    // When the folder is not an AbstractFile, these three values are null.
                    cmd.Parameters.AddWithValue("@createtime", (folder as AbstractFile)?.CreationTime);
                    cmd.Parameters.AddWithValue("@lastwritetime", (folder as AbstractFile)?.LastWriteTime);
                    cmd.Parameters.AddWithValue("@fileattributes", (folder as AbstractFile)?.FileAttributes);
                }
                else
                {
                    cmd.CommandText = "INSERT INTO folder (parentfolderid, name) VALUES (@parentfolderid, @name) RETURNING id";
                    cmd.Parameters.AddWithValue("@name", FileOps.RemoveLastDirectorySeparator(folder?.Name) ?? string.Empty);
                }

                cmd.Parameters.AddWithValue("@parentfolderid", parentFolderID);

                // ExecuteScalar yields the id from RETURNING; SQLite integers come back as long,
                // which the casts below need.
                var folderID = cmd.ExecuteScalar();
                if (folderID != null)
                {
                    // Caching the id lets later calls for this path return it directly and lets
                    // its children find it as their parent.
                    FolderMapping.Add(fullPath, (long)folderID);
                    return (long)folderID;
                }
            }

            return -1;
        }
    }
}
