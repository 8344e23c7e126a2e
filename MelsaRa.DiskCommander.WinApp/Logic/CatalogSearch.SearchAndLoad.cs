/*
 * Runs a name-and-metadata search over the catalog file a remembered drive left behind. Search
 * gets the catalog from Load, which reuses the copy in the shared path-keyed cache while the
 * file's last-write time is unchanged, and otherwise calls Read to pull every folder and file row
 * from the SQLite database into a CatalogHitSource. Each entry is tested against the query,
 * cheapest checks first, and matches become hits that point back into that source by index. The
 * static helpers collect searches for disconnected drives, map a hit back to its drive, or drop a
 * cached catalog.
 */
using System;
using System.ComponentModel;
using System.IO;

using Microsoft.Win32.SafeHandles;

namespace MelsaRa.DiskCommander.WinApp.Logic
{
    internal sealed partial class CatalogSearch : MelsaRa.DiskCommander.LibEngine.Search.ISearchCatalog
    {
        /// <summary>
        /// Catalogs hold names and metadata only, so content search is refused with this resource
        /// text.
        /// </summary>
        public string ContentUnsupportedReason => MelsaRa.DiskCommander.WinApp.Properties.Resources.Search_Source_NameOnly;

        public DateTime BuiltUtc => Drive.CatalogWrittenUtc;

        /// <summary>
        /// Returns an empty list when the catalog can't be loaded; examined counts only the entries
        /// looked at before a cancellation stopped the loop.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<MelsaRa.DiskCommander.LibEngine.Search.SearchHit> Search(MelsaRa.DiskCommander.LibEngine.Search.SearchQuery query, System.Threading.CancellationToken cancellationToken, out long examined)
        {
            examined = 0;
            var source = Load(Drive.CatalogPath, SourceKey);
            if (source is null)
            {
                return System.Array.Empty<MelsaRa.DiskCommander.LibEngine.Search.SearchHit>();
            }

            var hits = new System.Collections.Generic.List<MelsaRa.DiskCommander.LibEngine.Search.SearchHit>();
            bool needFullPath = query.RequiresFullPath;
            bool applyScope = ApplyScope;
            for (int index = 0; index < source.Count; index++)
            {
                // Cancellation is polled only when the low twelve bits of index are zero, at 0,
                // 4096, 8192 and so on, so a cancel takes effect within 4096 entries.
                if ((index & 0xfff) == 0 && cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                examined++;
                // Checks run in order of cost: stored metadata, then the name, then the full path
                // only when the query needs it.
                if (!query.MatchesMetadata(
                    source.IsDirectory(index),
                    source.GetSize(index),
                    source.GetAllocatedSize(index),
                    source.GetCreationFiletime(index),
                    source.GetLastWriteFiletime(index),
                    source.GetAttributes(index)))
                {
                    continue;
                }
                string name = source.GetName(index);
                if (!query.MatchesName(name.AsSpan()))
                {
                    continue;
                }
                // Scope is applied unless the search was built with applyScope false, as
                // OfUnpluggedDrives does.
                if (needFullPath && !query.MatchesFullPath(name.AsSpan(), source.GetFullPath(index).AsSpan(), applyScope))
                {
                    continue;
                }
                hits.Add(new MelsaRa.DiskCommander.LibEngine.Search.SearchHit(source, index));
            }
            return hits;
        }

        public static System.Collections.Generic.List<MelsaRa.DiskCommander.LibEngine.Search.ISearchCatalog> OfUnpluggedDrives()
        {
            var catalogs = new System.Collections.Generic.List<MelsaRa.DiskCommander.LibEngine.Search.ISearchCatalog>();
            foreach (var drive in RememberedDriveStore.All)
            {
                // Only remembered drives that are not connected and still have their catalog are searched,
                // each over the whole drive (no scope).
                if (RememberedDriveStore.LiveDriveOf(drive) is null && File.Exists(drive.CatalogPath))
                {
                    catalogs.Add(new CatalogSearch(drive, applyScope: false));
                }
            }
            return catalogs;
        }

        public static bool IsCatalogHit(MelsaRa.DiskCommander.LibEngine.Search.SearchHit hit)
        {
            // A hit counts as a catalog hit when it came from a catalog source here or when
            // TreeSearch claims it as a tree hit.
            return hit.Source is CatalogHitSource || TreeSearch.IsTreeHit(hit);
        }

        public static MelsaRa.DiskCommander.LibEngine.DataStructures.RememberedDrive DriveOf(MelsaRa.DiskCommander.LibEngine.Search.SearchHit hit)
        {
            // Yields null for any hit not read from a catalog; otherwise looks the drive up by the
            // path of the catalog the source was read from.
            return hit.Source is CatalogHitSource catalogHit ? RememberedDriveStore.FindByCatalog(catalogHit.CatalogPath) : null;
        }

        private static CatalogHitSource Load(string catalogPath, string sourceKey)
        {
            try
            {
                if (!File.Exists(catalogPath))
                {
                    return null;
                }
                // The stamp is taken before reading, so a catalog rewritten during the read is
                // cached under the older stamp and read again on the next search.
                DateTime stamp = File.GetLastWriteTimeUtc(catalogPath);
                lock (Cache)
                {
                    if (Cache.TryGetValue(catalogPath, out var cached) && cached.Item1 == stamp)
                    {
                        return cached.Item2;
                    }
                }
                // The read happens outside the lock so other catalogs stay usable meanwhile; two
                // searches of the same catalog may both read it, and the later store wins.
                var source = Read(catalogPath, sourceKey);
                lock (Cache)
                {
                    Cache[catalogPath] = (stamp, source);
                }
                return source;
            }
            catch (Exception ex)
            {
                // Any failure while reading is logged, if a logger is set, and becomes a null
                // source, which Search turns into an empty result.
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error($"Reading the catalog '{catalogPath}' for a search failed", ex);
                return null;
            }
        }

        /// <summary>Drops the cached copy of a catalog.</summary>
        public static void Evict(string catalogPath)
        {
            lock (Cache)
            {
                Cache.Remove(catalogPath);
            }
        }

        private static CatalogHitSource Read(string catalogPath, string sourceKey)
        {
            // Maps each folder id to its parent id and name; a null name is kept as an empty
            // string.
            var folders = new System.Collections.Generic.Dictionary<long, (long ParentId, string Name)>();
            var source = new CatalogHitSource(sourceKey, catalogPath);
            var connectionString = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = catalogPath,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            }.ToString();
            using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // The first pass loads every folder row so paths can be built whatever order
                    // the rows come back in.
                    command.CommandText = "SELECT id, parentfolderid, name, createtime, lastwritetime, fileattributes FROM folder";
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        long id = reader.GetInt64(0);
                        folders[id] = (reader.GetInt64(1), reader.IsDBNull(2) ? string.Empty : reader.GetString(2));
                    }
                }
                var paths = new System.Collections.Generic.Dictionary<long, string>();
                System.Func<long, string> pathOf = null;
                pathOf = (id) =>
                {
                    if (paths.TryGetValue(id, out string cached))
                    {
                        return cached;
                    }
                    // Paths are built recursively and memoized: with folder 1 named R at the root
                    // and folder 5 named Docs under it, pathOf(5) gives R\Docs. A folder whose
                    // parent is 0 or unknown yields just its own name, and an unknown id yields an
                    // empty string.
                    string path = folders.TryGetValue(id, out var folder)
                        ? (folder.ParentId != 0 && folders.ContainsKey(folder.ParentId)
                            ? $"{pathOf(folder.ParentId)}\\{folder.Name}" : folder.Name)
                        : string.Empty;
                    paths[id] = path;
                    return path;
                };
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id, parentfolderid, name, createtime, lastwritetime, fileattributes FROM folder";
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        long id = reader.GetInt64(0);
                        long parentId = reader.GetInt64(1);
                        // Folders whose parent is 0 or absent from the map are not added as
                        // entries, though their names still begin their children's paths.
                        if (parentId == 0 || !folders.ContainsKey(parentId))
                        {
                            continue; // the drive root
                        }
                        source.Add(folders[id].Name, pathOf(id), 0, 0, Filetime(reader, 3), Filetime(reader, 4), Attributes(reader, 5), folder: true);
                    }
                }
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT folderid, name, createtime, lastwritetime, size, sizeondisk, fileattributes FROM file";
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        string name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                        // A file a.txt in folder 5 above gets the path R\Docs\a.txt; when the
                        // folder path is empty the path is just the name, and null sizes become 0.
                        string folderPath = pathOf(reader.GetInt64(0));
                        source.Add(name, folderPath.Length == 0 ? name : $"{folderPath}\\{name}",
                            reader.IsDBNull(4) ? 0 : reader.GetInt64(4), reader.IsDBNull(5) ? 0 : reader.GetInt64(5),
                            Filetime(reader, 2), Filetime(reader, 3), Attributes(reader, 6), folder: false);
                    }
                }
            }
            // Empties every SQLite connection pool once the connection is disposed, so no pooled
            // connection keeps the catalog file open.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            return source;
        }

        private static long Filetime(Microsoft.Data.Sqlite.SqliteDataReader reader, int column)
        {
            try
            {
                // Null or unreadable values become 0; others are converted to UTC and then to a
                // FILETIME, the form GetCreationFiletime and GetLastWriteFiletime return.
                return reader.IsDBNull(column) ? 0 : reader.GetDateTime(column).ToUniversalTime().ToFileTimeUtc();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static uint Attributes(Microsoft.Data.Sqlite.SqliteDataReader reader, int column)
        {
            return reader.IsDBNull(column) ? 0u : (uint)reader.GetInt64(column);
        }
    }
}
