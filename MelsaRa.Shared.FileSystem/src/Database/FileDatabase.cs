/*
 * Stores and reads a snapshot of one volume's folder tree in SQLite, using a volume table, a
 * folder table linked by parentfolderid and a file table linked by folderid. Writing starts with
 * InsertVolume, which creates the tables. InsertFile then inserts the file's parent folder first
 * through InsertFolder, which caches each folder's id by path so a repeated folder is inserted
 * only once. Reading either walks a path name by name down from the entries whose parent is 0 to
 * find a folder id and lists its subfolders and files, or finds a single file through a recursive
 * path query.
 */
using Microsoft.Data.Sqlite;
using MelsaRa.Shared.Lib.Base.FileEx;
using System;
using System.Collections.Generic;
using System.IO;

namespace MelsaRa.Shared.FileSystem.Database
{
    public class FileDatabase : DatabaseBase
    {
        /// <summary>
        /// Maps a folder's trimmed full path to its inserted row id. It lives only as long as this
        /// instance, so a new instance inserts folders that are already in the file again; the
        /// default comparer makes keys case-sensitive.
        /// </summary>
        Dictionary<string, long> FolderMapping = new Dictionary<string, long>();

        public FileDatabase(string fullPath) : base(fullPath)
        {
            // do nothing
        }

        #region Read

        /// <summary>
        /// Returns null for a null or empty name and an empty stack when the folder is not found.
        /// Otherwise subfolders are pushed first and files after them, so popping yields the files
        /// before the folders, each group in reverse read order.
        /// </summary>
        public Stack<VirtualFile> ReadFolder(string folderName)
        {
            if (string.IsNullOrEmpty(folderName))
            {
                return null;
            }
            Stack<VirtualFile> virtualFileList = new Stack<VirtualFile>();

            long folderID = ReadFolderID(folderName);
            // Ids of 0 and below mean the folder was not found, so nothing is read.
            if (folderID > 0)
            {
                ReadFolders(ref virtualFileList, folderID);
                ReadFiles(ref virtualFileList, folderID);
            }
            return virtualFileList;
        }


        /// <summary>
        /// Resolves a path one name at a time. Starting from parent 0, each component is looked up
        /// among that parent's children, and the id found becomes the next parent. For components
        /// r, a and b, three lookups return the ids of r, then a, then b, and b's id is the result.
        /// Any missing component returns -1, as does a missing connection.
        /// </summary>
        private long ReadFolderID(string folderName)
        {
            if (Connection != null)
            {
                using (var command = Connection.CreateCommand())
                {
                    string names = folderName.RemoveLastDirectorySeparator(); // remove any last path separator

                    if (names?.Length > 0)
                    {
                        // COLLATE BINARY overrides the column's NOCASE collation, so this walk
                        // matches names case-sensitively, unlike ReadOneFile.
                        command.CommandText = "SELECT id FROM " + TABLE_FOLDER +
                            " WHERE parentfolderid = @parentfolderid AND name = @name COLLATE BINARY LIMIT 1;";

                        SqliteParameter parentParam = command.Parameters.Add("@parentfolderid", SqliteType.Integer);
                        SqliteParameter nameParam = command.Parameters.Add("@name", SqliteType.Text);

                        long parentID = 0;
                        string[] nameList = names.Split(Path.DirectorySeparatorChar);
                        foreach (string name in nameList)
                        {
                            long searchedParentID;

                            // The same command and parameter objects are reused for every
                            // component; only their values change between executions.
                            parentParam.Value = parentID;
                            nameParam.Value = name;

                            var res = command.ExecuteScalar();

                            // ExecuteScalar returns null when no row matches, and null fails this
                            // type test.
                            if (res is long)
                            {
                                searchedParentID = (long)res;
                            }
                            else
                            {
                                // not found
                                return -1;
                            }

                            parentID = searchedParentID;
                        }
                        return parentID;
                    }
                    else
                    {
                        // An empty name after trimming resolves to id 1 without a query; in a
                        // fresh table, 1 is the first folder row inserted.
                        return 1;   // id of the Parent
                    }
                }
            }
            else
                return -1;
        }

        /// <summary>
        /// Pushes one VirtualFile for each child folder row. Sizes stay 0 because the folder table
        /// has no size columns. The stack is passed by ref but is only filled, never replaced.
        /// </summary>
        private void ReadFolders(ref Stack<VirtualFile> virtualFileList, long folderID)
        {
            if (Connection != null)
            {
                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM " + TABLE_FOLDER + " WHERE parentfolderID = @folderID;";
                    command.Parameters.AddWithValue("@folderID", folderID);

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            VirtualFile virtualFile = new VirtualFile()
                            {
                                Name = SafeGetString(reader, "name"),
                                CreationTime = SafeGetDateTime(reader, "createtime"),
                                LastWriteTime = SafeGetDateTime(reader, "lastwritetime"),
                                FileAttributes = (FileAttributes)SafeGetLong(reader, "fileattributes"),
                            };

                            virtualFileList.Push(virtualFile);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like ReadFolders, but over the file table keyed by folderid, and it also fills
        /// Size and SizeOnDisk.
        /// </summary>
        private void ReadFiles(ref Stack<VirtualFile> virtualFileList, long folderID)
        {
            if (Connection != null)
            {
                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM " + TABLE_FILE + " WHERE folderID = @folderID;";
                    command.Parameters.AddWithValue("@folderID", folderID);

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            VirtualFile virtualFile = new VirtualFile()
                            {
                                Name = SafeGetString(reader, "name"),
                                CreationTime = SafeGetDateTime(reader, "createtime"),
                                LastWriteTime = SafeGetDateTime(reader, "lastwritetime"),
                                Size = SafeGetLong(reader, "size"),
                                SizeOnDisk = SafeGetLong(reader, "sizeondisk"),
                                FileAttributes = (FileAttributes)SafeGetLong(reader, "fileattributes"),
                            };

                            virtualFileList.Push(virtualFile);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds a file by full path in two steps. A recursive query builds every folder's path and
        /// picks the row equal to the file's directory, and then ReadOneFile looks up the file name
        /// inside that folder. Returns null for an empty path, for a root path (where
        /// GetDirectoryName gives null), for a missing folder or for a missing file.
        /// </summary>
        public VirtualFile FindOneFile(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return null;
            }

            string folderName = Path.GetDirectoryName(fullPath);

            if ((Connection != null) && (folderName != null))
            {
                using (var command = Connection.CreateCommand())
                {
                    // Paths are built as '' + '\' + name, so each one starts with a backslash, for
                    // example \C:\a; the folder name is put in that same form.
                    command.CommandText = "WITH RECURSIVE getpath(folderName, folderID) " +
                        "AS(VALUES('', 0) UNION ALL " +
                        "SELECT printf('%s\\%s', folderName, folder.name), folder.id FROM " + TABLE_FOLDER + " as folder JOIN getpath " +
                        "ON folder.parentfolderid = getpath.folderID " +
                        ") " +
                        "SELECT folderName, folderID FROM getpath WHERE folderName = @folderName;";

                    // The SQL joins names with a backslash, while this side uses
                    // Path.DirectorySeparatorChar, so a match relies on that character being a
                    // backslash, as on Windows.
                    command.Parameters.AddWithValue("@folderName",
                        Path.DirectorySeparatorChar + folderName.RemoveLastDirectorySeparator());

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        // Only the first matching folder is used; any other folder with the same
                        // built path is ignored.
                        if (reader.Read())
                        {
                            long folderID = SafeGetLong(reader, "folderID");
                            string name = Path.GetFileName(fullPath);

                            VirtualFile virtualFile = ReadOneFile(folderID, name);
                            return virtualFile;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first file row with this folder id and name, or null. The name test uses the
        /// column's NOCASE collation, so here it ignores ASCII case.
        /// </summary>
        private VirtualFile ReadOneFile(long folderID, string name)
        {
            VirtualFile virtualFile = null;

            if (Connection != null)
            {
                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM " + TABLE_FILE + " WHERE folderID = @folderID AND name = @name;";
                    command.Parameters.AddWithValue("@folderID", folderID);
                    command.Parameters.AddWithValue("@name", name);

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            virtualFile = new VirtualFile()
                            {
                                Name = SafeGetString(reader, "name"),
                                CreationTime = SafeGetDateTime(reader, "createtime"),
                                LastWriteTime = SafeGetDateTime(reader, "lastwritetime"),
                                Size = SafeGetLong(reader, "size"),
                                SizeOnDisk = SafeGetLong(reader, "sizeondisk"),
                                FileAttributes = (FileAttributes)SafeGetLong(reader, "fileattributes"),
                            };
                        }
                    }
                }
            }

            return virtualFile;
        }

        #endregion

        #region Volumes

        /// <summary>
        /// Reads each volume row into a VirtualDrive. The id, isready and date_lastmodified columns
        /// are not read, so IsReady stays false. DateCreated comes from SafeGetDateTime, so a
        /// missing value arrives as DateTime.MinValue rather than null.
        /// </summary>
        public List<VirtualDrive> FindVolumes()
        {
            Lib.Base.Logging.Internals.Log?.Debug($"FindVolumes");

            List<VirtualDrive> volumes = new List<VirtualDrive>();

            if (Connection != null)
            {
                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM " + TABLE_VOLUME + ";";
                    command.CommandType = System.Data.CommandType.Text;

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            VirtualDrive volume = new VirtualDrive()
                            {
                                Name = SafeGetString(reader, "name"),
                                VolumeLabel = SafeGetString(reader, "volumelabel"),
                                TotalSize = SafeGetLong(reader, "totalsize"),
                                AvailableFreeSpace = SafeGetLong(reader, "availablefreespace"),
                                DriveType = (DriveType)SafeGetLong(reader, "drivetype"),
                                NetworkShare = SafeGetString(reader, "networkshare"),
                                NetworkPath = SafeGetString(reader, "networkpath"),
                                SerialNo = SafeGetString(reader, "serialno"),
                                MachineName = SafeGetString(reader, "machinename"),
                                DateCreated = SafeGetDateTime(reader, "date_created"),
                            };

                            volumes.Add(volume);
                        }
                    }
                }
            }

            return volumes;
        }

        #endregion

        #region Save to FileDatabase

        #region Create Tables

        /// <summary>
        /// IF NOT EXISTS makes repeated calls leave an existing table unchanged. The text columns
        /// use NOCASE, so comparisons on them ignore ASCII case unless a query overrides the
        /// collation.
        /// </summary>
        private void CreateVolumeTable()
        {
            if (Connection != null)
            {
                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = "CREATE TABLE IF NOT EXISTS " + TABLE_VOLUME + "(" +
                            "id INTEGER PRIMARY KEY, " +
                            "name TEXT COLLATE NOCASE, " +
                            "volumelabel TEXT COLLATE NOCASE, " +
                            "serialno TEXT COLLATE NOCASE, " +
                            "machinename TEXT COLLATE NOCASE, " +
                            "date_created DATETIME, " +
                            "date_lastmodified DATETIME, " +
                            "drivetype INTEGER, " +
                            "isready INTEGER, " +
                            "totalsize INTEGER, " +
                            "availablefreespace INTEGER, " +
                            "networkshare TEXT COLLATE NOCASE, " +
                            "networkpath TEXT COLLATE NOCASE " +
                        ");";

                    command.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Creates the folder and file tables, each with an index on the key that links it to its
        /// parent.
        /// </summary>
        private void CreateFolderAndFilesTables()
        {
            if (Connection != null)
            {
                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = "CREATE TABLE IF NOT EXISTS " + TABLE_FOLDER + "(" +
                            "id INTEGER PRIMARY KEY, " + 
                            "parentfolderid INTEGER NOT NULL," +
                            "name TEXT COLLATE NOCASE, " +
                            "createtime DATETIME, " +
                            "lastwritetime DATETIME, " +
                            "fileattributes INTEGER " +
                        ");";

                    command.ExecuteNonQuery();

                    // This index serves ReadFolderID, ReadFolders and the join in the recursive
                    // path query.
                    command.CommandText = "CREATE INDEX IF NOT EXISTS " + TABLE_FOLDER + "_" + "parentfolderid " +
                        "ON " + TABLE_FOLDER + "(parentfolderid);";

                    command.ExecuteNonQuery();


                    // The foreign key is only enforced if foreign-key checking is turned on for
                    // the connection, and nothing here turns it on.
                    command.CommandText = "CREATE TABLE IF NOT EXISTS " + TABLE_FILE + "(" +
                            "id INTEGER PRIMARY KEY, " +
                            "folderid INTEGER NOT NULL," +
                            "name TEXT COLLATE NOCASE, " +
                            "createtime DATETIME, " +
                            "lastwritetime DATETIME, " +
                            "size INTEGER, " +
                            "sizeondisk INTEGER, " +
                            "fileattributes INTEGER, " +
                            "FOREIGN KEY (folderid) REFERENCES " + TABLE_FOLDER + " (id)" +
                        ");";

                    command.ExecuteNonQuery();

                    // This index serves ReadFiles and ReadOneFile.
                    command.CommandText = "CREATE INDEX IF NOT EXISTS " + TABLE_FILE + "_" + "folderid " +
                        "ON " + TABLE_FILE + "(folderid);";

                    command.ExecuteNonQuery();

                    // An open transaction is committed here so the schema is stored, and a new one
                    // is begun so batching continues. When no transaction is open, none is
                    // started.
                    if (Commit())
                    {
                        BeginTransaction();
                    }
                }
            }

        }
        #endregion

        #region Insert

        /// <summary>
        /// Creates all three tables if needed and then adds a volume row. It must run before
        /// InsertFile or InsertFolder, which assume the tables exist. Each call adds another row,
        /// and ExecuteNonQuery discards the id returned by RETURNING.
        /// </summary>
        public void InsertVolume(AbstractVolume volume)
        {
            if ((Connection != null) && (volume != null))
            {
                CreateVolumeTable();

                CreateFolderAndFilesTables();

                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = "INSERT INTO " + TABLE_VOLUME +
                        " (name, volumelabel, serialno, machinename, drivetype, isready, totalsize, availablefreespace, networkshare, networkpath, date_created) " +
                        "VALUES (@name, @volumelabel, @serialno, @machinename, @drivetype, @isready, @totalsize, @availablefreespace, @networkshare, @networkpath, @date_created) " +
                        "RETURNING id";

                    command.Parameters.AddWithValue("@name", volume.Name);
                    command.Parameters.AddWithValue("@volumelabel", volume.VolumeLabel);
                    command.Parameters.AddWithValue("@serialno", volume.SerialNo);
                    command.Parameters.AddWithValue("@machinename", volume.MachineName);
                    command.Parameters.AddWithValue("@drivetype", volume.DriveType);
                    command.Parameters.AddWithValue("@isready", volume.IsReady);
                    command.Parameters.AddWithValue("@totalsize", volume.TotalSize);
                    command.Parameters.AddWithValue("@availablefreespace", volume.AvailableFreeSpace);
                    command.Parameters.AddWithValue("@networkshare", volume.NetworkShare);
                    command.Parameters.AddWithValue("@networkpath", volume.NetworkPath);
                    command.Parameters.AddWithValue("@date_created", volume.DateCreated);

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The parent, not the file's own path, decides the folder. InsertFolder resolves or
        /// inserts the parent row first, and nothing is written when the resulting id is not
        /// positive.
        /// </summary>
        public void InsertFile(AbstractFile file, AbstractObject parent)
        {
            if ((Connection != null) && (file != null) && (parent != null))
            {
                using (var command = Connection.CreateCommand())
                {
                    long folderID = InsertFolder(parent);
                    if (folderID > 0)
                    {
                        command.CommandText = "INSERT INTO " + TABLE_FILE +
                            " (folderid, name, createtime, lastwritetime, size, sizeondisk, fileattributes) " +
                            "VALUES (@folderid, @name, @createtime, @lastwritetime, @size, @sizeondisk, @fileattributes) " +
                            "RETURNING id";


                        command.Parameters.AddWithValue("@folderid", folderID);

                        command.Parameters.AddWithValue("@name", file.Name);
                        command.Parameters.AddWithValue("@createtime", file.CreationTime);
                        command.Parameters.AddWithValue("@lastwritetime", file.LastWriteTime);
                        command.Parameters.AddWithValue("@size", file.Size);
                        command.Parameters.AddWithValue("@sizeondisk", file.SizeOnDisk);
                        command.Parameters.AddWithValue("@fileattributes", file.FileAttributes);

                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached id for a path already inserted; otherwise inserts a row under the
        /// parent's cached id and caches the new id. The parent id comes only from the cache, so a
        /// folder whose parent was not inserted through this instance gets parent 0 and becomes a
        /// top entry. For example, after D:\x gets id 5, D:\x\y finds D:\x in the cache and is
        /// stored under parent 5.
        /// </summary>
        public long InsertFolder(AbstractObject folder)
        {
            if (folder == null)
            {
                return -1;
            }
            else
            {
                // Trimming a trailing separator lets a path written with and without one share the
                // same cache key.
                string folderName = folder.FullPath.RemoveLastDirectorySeparator();
                if (folderName == null)
                {
                    return -1;
                }
                else if (FolderMapping.ContainsKey(folderName))
                {
                    return FolderMapping[folderName];
                }
                else
                {
                    // Path.GetDirectoryName returns null for a root path such as C:\; a root gets
                    // the parent id 0 and becomes the top entry that the readers start from.
                    string parentFolderName = (Path.GetDirectoryName(folder.FullPath) ?? string.Empty).RemoveLastDirectorySeparator();
                    if (parentFolderName == null)
                    {
                        return -1;
                    }
                    else
                    {
                        long parentFolderID = 0;

                        if (FolderMapping.ContainsKey(parentFolderName))
                        {
                            parentFolderID = FolderMapping[parentFolderName];
                        }

                        if (Connection != null)
                        {
                            using (var command = Connection.CreateCommand())
                            {
                                // Only folder objects supply timestamps and attributes. Other
                                // parent objects get a row holding just the name, with those
                                // columns left NULL.
                                if ((folder != null) && folder.IsFolder)
                                {
                                    command.CommandText = "INSERT INTO " + TABLE_FOLDER +
                                        " (parentfolderid, name, createtime, lastwritetime, fileattributes) " +
                                        "VALUES (@parentfolderid, @name, @createtime, @lastwritetime, @fileattributes) " +
                                        "RETURNING id";

                                    command.Parameters.AddWithValue("@createtime", (folder as AbstractFile)?.CreationTime);
                                    command.Parameters.AddWithValue("@lastwritetime", (folder as AbstractFile)?.LastWriteTime);
                                    command.Parameters.AddWithValue("@fileattributes", (folder as AbstractFile)?.FileAttributes);
                                    command.Parameters.AddWithValue("@name", folder.Name);
                                }
                                else
                                {
                                    command.CommandText = "INSERT INTO " + TABLE_FOLDER +
                                        " (parentfolderid, name) " +
                                        "VALUES (@parentfolderid, @name) " +
                                        "RETURNING id";
                                    command.Parameters.AddWithValue("@name", folder?.Name.RemoveLastDirectorySeparator() ?? string.Empty);
                                }
                                command.Parameters.AddWithValue("@parentfolderid", parentFolderID);


                                object result = command.ExecuteScalar();

                                // The id from RETURNING is cached under the trimmed path, so later
                                // files in the same folder reuse it without another insert.
                                if (result != null)
                                {
                                    FolderMapping.Add(folderName, (long)result);
                                    return (long)result;
                                }
                            }
                        }
                        return -1;
                    }
                }
            }
        }

        #endregion

        #endregion


    }
}
