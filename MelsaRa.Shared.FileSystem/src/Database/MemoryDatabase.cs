/*
 * Loads a volume's folder and file tables from its SQLite database into two in-memory maps: full
 * folder path to folder ID, and folder ID to the entries listed in that folder. ReadToMemory must
 * run before ReadFolder or ReadFile return anything. ReadFolder turns a path into an ID, and
 * ReadFile then indexes into that folder's list. Dispose empties both maps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.Shared.FileSystem.Database {
    public class MemoryDatabase : DatabaseBase {
        private AbstractVolume Volume;
        /// <summary>
        /// Keys carry no trailing separator; the volume root maps to ID 1.
        /// </summary>
        private ConcurrentDictionary<string, long> FoldernameToID = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// Each list holds a folder's files first, then its subfolders, because ReadToMemory loads
        /// files before folders.
        /// </summary>
        private ConcurrentDictionary<long, List<VirtualFile>> FolderIDtoVirtualFiles = new ConcurrentDictionary<long, List<VirtualFile>>();

        public MemoryDatabase(AbstractVolume abstractVolume) : base(abstractVolume.DatabasePath) {
            this.Volume = abstractVolume;
        }

        /// <summary>
        /// The order matters for ReadFile indexes: file entries take the low positions and
        /// subfolder entries come after them.
        /// </summary>
        public void ReadToMemory() {
            this.ReadAllFiles();
            this.ReadAllFolders(this.Volume.Name);
        }

        /// <summary>
        /// Returns -1 when the path is null, empty or unknown. A trailing separator is trimmed
        /// first, so "V:\docs\" and "V:\docs" resolve alike.
        /// </summary>
        public long ReadFolder(string fullPath) {
            if (!String.IsNullOrEmpty(fullPath)) {
                string? fullpath = FileOps.RemoveLastDirectorySeparator(fullPath);
                if (fullpath != null && this.FoldernameToID.TryGetValue(fullpath, out long folderID)) {
                    return folderID;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns null when the folder has no entries or when index is at or past the list's
        /// count.
        /// </summary>
        public VirtualFile? ReadFile(long folderID, int index) {
            if (this.FolderIDtoVirtualFiles.TryGetValue(folderID, out List<VirtualFile>? files)) {
                if (files != null && index < files.Count) {
                    return files[index];
                }
            }
            return null;
        }

        private void ReadAllFolders(string volume) {
            // With volume "V:\" the key becomes "V:", and the root folder is registered under ID
            // 1.
            string? fullvolume = FileOps.RemoveLastDirectorySeparator(volume);
            if (fullvolume == null) return;
            else this.FoldernameToID.TryAdd(fullvolume, 1);
            if (this.Connection != null) {
                using SqliteCommand command = this.Connection.CreateCommand();
                // The recursive query walks down from a seed row with ID 1 and path ''. It
                // prefixes each child with a backslash, so "docs" under the root gives "\docs",
                // and "img" beneath it gives "\docs\img".
                command.CommandText = @"WITH RECURSIVE getpath(folderName, folderID, parentfolderID, name, createtime, lastwritetime, fileattributes) AS(VALUES('', 1, 0, '', null, null, 0) UNION ALL SELECT printf('%s\%s', folderName, folder.name), folder.id, folder.parentfolderid, folder.name, folder.createtime, folder.lastwritetime, folder.fileattributes FROM folder as folder JOIN getpath ON folder.parentfolderid = getpath.folderID ) SELECT folderName, folderID, parentfolderID, name, createtime, lastwritetime, fileattributes FROM getpath;";
                using SqliteDataReader reader = command.ExecuteReader();

                while (reader.Read()) {
                    // key = folderName
                    long folderID = this.SafeGetLong(reader, "folderID");
                    string foldername = this.SafeGetString(reader, "folderName");
                    // The seed row yields the bare volume key, which already exists, so TryAdd
                    // leaves ID 1 in place. Any later duplicate path keeps its first ID.
                    this.FoldernameToID.TryAdd(fullvolume + foldername, folderID);
                    long parentFolderID = this.SafeGetLong(reader, "parentfolderID");
                    // The seed row has parent 0, so it is skipped. Every real folder becomes an
                    // entry in its parent's list.
                    if (parentFolderID > 0) {
                        VirtualFile file = new VirtualFile() {
                            Name = this.SafeGetString(reader, "name"),
                            CreationTime = this.SafeGetDateTime(reader, "createtime"),
                            LastWriteTime = this.SafeGetDateTime(reader, "lastwritetime"),
                            FileAttributes = (System.IO.FileAttributes)this.SafeGetLong(reader, "fileattributes")
                        };
                        // add folder entry to its parent folder
                        if (this.FolderIDtoVirtualFiles.TryGetValue(parentFolderID, out List<VirtualFile>? files)) {
                            files?.Add(file);
                        } else {
                            this.FolderIDtoVirtualFiles[parentFolderID] = new List<VirtualFile>() { file };
                        }
                    }
                }
            }
        }

        private void ReadAllFiles() {
            if (this.Connection != null) {
                using SqliteCommand command = this.Connection.CreateCommand();
                command.CommandText = @"SELECT * FROM file;";
                using SqliteDataReader reader = command.ExecuteReader();

                while (reader.Read()) {
                    VirtualFile file = new VirtualFile() {
                        Name = this.SafeGetString(reader, "name"),
                        CreationTime = this.SafeGetDateTime(reader, "createtime"),
                        LastWriteTime = this.SafeGetDateTime(reader, "lastwritetime"),
                        Size = this.SafeGetLong(reader, "size"),
                        SizeOnDisk = this.SafeGetLong(reader, "sizeondisk"),
                        FileAttributes = (System.IO.FileAttributes)this.SafeGetLong(reader, "fileattributes")
                    };
                    // Files whose folder ID never appears in the folder query still get a list,
                    // but no path leads to it.
                    long folderID = this.SafeGetLong(reader, "folderid");
                    // add file to its folder
                    if (this.FolderIDtoVirtualFiles.TryGetValue(folderID, out List<VirtualFile>? files)) {
                        files?.Add(file);
                    } else {
                        this.FolderIDtoVirtualFiles[folderID] = new List<VirtualFile>() { file };
                    }
                }
            }
        }

        protected override void Dispose(bool disposing) {
            if (this.Disposed) {
                return;
            }
            // The maps are cleared only on explicit disposal, and a repeat call returns early.
            if (disposing) {
                this.FoldernameToID.Clear();
                this.FolderIDtoVirtualFiles.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
