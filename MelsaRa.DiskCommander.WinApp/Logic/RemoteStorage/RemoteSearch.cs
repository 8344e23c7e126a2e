/*
 * Builds a searchable catalog from the listing of one cloud connection and starting folder, and
 * keeps that listing in a static cache keyed by ScopeKey. Of and OfAllConnections create one
 * catalog per connection node. Search asks Load for a RemoteHitSource and then filters its entries
 * by index. Load reuses a cached listing until ListingLifetime passes; otherwise it lists the
 * store, adds implied parent folders with WithFolders, and caches the result. Forget removes every
 * cached listing for one connection.
 */
using System.Collections.Concurrent;

using MelsaRa.DiskCommander.LibEngine.Search;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Storage;
using RS = MelsaRa.DiskCommander.WinApp.Properties.Resources;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage {
    /// <summary>Searches the whole listing of a cloud connection.</summary>
    internal sealed class RemoteSearch : ISearchCatalog {
        /// <summary>
        /// Returns null for a file, or for a node whose anchor does not resolve to a connection and
        /// path. The connection's display name becomes SourceKey.
        /// </summary>
        public static RemoteSearch? Of(FileObject start) {
            if (start.IsFile || !RemoteConnection.TryGetLocation(start.AnchorObject,
                out RemoteConnection? connection, out string? startPath)) return null;
            return new RemoteSearch(connection, startPath, connection.DisplayName);
        }

        /// <summary>Every cloud connection, each as its own catalog — so <c>SourceKey</c> can name which one matched.</summary>
        public static List<ISearchCatalog> OfAllConnections() {
            var catalogs = new List<ISearchCatalog>();
            // The children are copied with ToList before the loop, so changes to the group during
            // the loop do not affect it. A missing group or children list yields an empty result.
            foreach (FileObject node in FileObject.RemoteStoragesGroup?.Children?.ToList() ?? []) {
                RemoteSearch? catalog = Of(node);
                if (catalog is not null) catalogs.Add(catalog);
            }
            return catalogs;
        }

        private RemoteSearch(RemoteConnection connection, string startPath, string sourceKey) {
            Connection = connection;
            StartPath = startPath;
            SourceKey = sourceKey;
        }

        private readonly RemoteConnection Connection;
        private readonly string StartPath;

        public string SourceKey { get; }

        /// <inheritdoc />
        public string ScopeKey => Connection.Id.ToString("N") + "|" + StartPath;

        /// <inheritdoc />
        public string ContentUnsupportedReason => RS.RemoteSearch_ContentUnsupported;

        /// <inheritdoc />
        public DateTime BuiltUtc => Listings.TryGetValue(ScopeKey, out Listing? cached) ? cached.ListedUtc : DateTime.UtcNow;

        /// <inheritdoc />
        public string Description => Listings.TryGetValue(ScopeKey, out Listing? cached)
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, RS.Search_Source_AsOf, Helpers.TimeFormatter.FormatPointInTimeUtc(cached.ListedUtc))
            : string.Empty;

        /// <summary>Drops every listing held for a connection.</summary>
        public static void Forget(Guid connectionId) {
            // The prefix matches the ScopeKey format (the "N" GUID followed by "|"), so listings
            // for every starting folder of the connection are dropped. The keys are snapshotted
            // with ToList before any removal.
            string prefix = connectionId.ToString("N") + "|";
            foreach (string key in Listings.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                Listings.TryRemove(key, out _);
        }

        private sealed record Listing(RemoteHitSource Source, DateTime ListedUtc);

        private sealed class RemoteHitSource : ICatalogHitSource {
            /// <summary>
            /// The entries are copied into an array, so the indexes held by SearchHit refer to a
            /// fixed sequence even if the caller's list changes later.
            /// </summary>
            public RemoteHitSource(string rootPath, string displayName, List<FileStoreEntry> entries) {
                RootPath = rootPath;
                VolumeRoot = displayName;
                Entries = entries.ToArray();
            }

            public int Count => Entries.Length;
            public string VolumeRoot { get; }
            public string GetName(int index) {
                // A trailing backslash is trimmed first, so a folder still yields its own name.
                // For example, "docs\report.txt\" becomes "docs\report.txt", the last backslash is
                // at index 4, and the name is "report.txt". A path with no backslash gives -1 + 1
                // = 0, which returns the whole string.
                string relative = Entries[index].RelativePath.TrimEnd('\\');
                return relative[(relative.LastIndexOf('\\') + 1)..];
            }
            /// <summary>
            /// RootPath is the connection name set by Load. The relative path has its backslashes
            /// converted to forward slashes before it is combined with that name.
            /// </summary>
            public string GetFullPath(int index)
                => RemoteConnection.CombinePath(RootPath, Entries[index].RelativePath.Trim('\\').Replace('\\', '/'));

            /// <summary>
            /// Folders report size 0. Allocated size is reported as equal to size.
            /// </summary>
            public long GetSize(int index) => Entries[index].IsDirectory ? 0 : Entries[index].Length;
            public long GetAllocatedSize(int index) => GetSize(index);
            public long GetCreationFiletime(int index) => 0;
            /// <summary>
            /// DateTime.MinValue marks an unknown time, as on the folders that WithFolders creates,
            /// and it maps to 0. ToFileTimeUtc throws for dates before 1601, so those also map to
            /// 0.
            /// </summary>
            public long GetLastWriteFiletime(int index) {
                DateTime at = Entries[index].LastWriteTimeUtc;
                if (at == DateTime.MinValue) return 0;
                try { return DateTime.SpecifyKind(at, DateTimeKind.Utc).ToFileTimeUtc(); }
                catch (ArgumentOutOfRangeException) { return 0; }
            }

            public uint GetAttributes(int index)
                => Entries[index].IsDirectory ? (uint)FileAttributes.Directory : (uint)FileAttributes.Normal;

            public bool IsDirectory(int index) => Entries[index].IsDirectory;

            private readonly FileStoreEntry[] Entries;

            private readonly string RootPath;
        }

        /// <summary>
        /// A cached listing older than this is fetched again on the next search. The field is
        /// internal and writable, so the lifetime can be changed at run time.
        /// </summary>
        internal static TimeSpan ListingLifetime = TimeSpan.FromMinutes(5);

        /// <param name="query">Where, named and when to search for.</param>
        /// <param name="cancellationToken">Stops the search, e.g. when a newer query starts.</param>
        /// <param name="examined">Receives the number of candidates examined.</param>
        public IReadOnlyList<SearchHit> Search(SearchQuery query, CancellationToken cancellationToken, out long examined) {
            // examined is set before the early return, so a failed or cancelled load reports 0
            // candidates.
            examined = 0;

            RemoteHitSource? source = Load(cancellationToken);
            if (source is null) return [];

            var hits = new List<SearchHit>();
            bool fullPath = query.RequiresFullPath;
            for (int i = 0; i < source.Count; i++) {
                // Cancellation is checked at i = 0, 4096, 8192 and so on, not on every entry. On
                // cancellation the loop breaks and returns the hits found so far.
                if ((i & 0xFFF) == 0 && cancellationToken.IsCancellationRequested) break;
                examined++;
                // The metadata test runs first, so entries it rejects never build a name string.
                if (!query.MatchesMetadata(source.IsDirectory(i), source.GetSize(i), source.GetAllocatedSize(i),
                    source.GetCreationFiletime(i), source.GetLastWriteFiletime(i), source.GetAttributes(i))) continue;
                string name = source.GetName(i);
                if (!query.MatchesName(name)) continue;
                // Reached only for a Path / Name-or-path query, so rendering the full path here costs the
                // name-only search nothing.
                if (fullPath && !query.MatchesFullPath(name, source.GetFullPath(i), false)) continue;
                // A hit stores the source and an index rather than a copy of the entry.
                hits.Add(new SearchHit(source, i));
            }
            return hits;
        }

        /// <summary>Whether a hit was listed from the connection rather than walked from the file system.</summary>
        public static bool IsRemoteHit(SearchHit hit) => hit.Source is RemoteHitSource;

        /// <summary>Listings kept across searches, one per connection and starting folder (<see cref="ScopeKey"/>).</summary>
        private static readonly ConcurrentDictionary<string, Listing> Listings = new();

        private RemoteHitSource? Load(CancellationToken cancellationToken) {
            // An expired entry is not removed here; the new listing written below overwrites it.
            if (Listings.TryGetValue(ScopeKey, out Listing? cached) && DateTime.UtcNow - cached.ListedUtc < ListingLifetime)
                return cached.Source;

            try {
                // For connections of kind "s3" (compared case-insensitively) the store is listed
                // in one recursive call. Every other kind is walked one folder at a time by Walk.
                var entries = Connection.Use(store => string.Equals(Connection.Kind, "s3", StringComparison.OrdinalIgnoreCase)
                    ? store.Enumerate(StartPath, recurse: true, cancellationToken).ToList() : Walk(store, StartPath, cancellationToken));
                // WithFolders adds entries for parent folders that appear only inside listed
                // paths, so those folders can also be found as hits.
                var source = new RemoteHitSource(Connection.Name, Connection.DisplayName, WithFolders(entries, StartPath));
                Listings[ScopeKey] = new Listing(source, DateTime.UtcNow);
                return source;
            } catch (OperationCanceledException) {
                return null;
            } catch (Exception ex) when (ex is IOException or System.Net.Http.HttpRequestException or UnauthorizedAccessException or TimeoutException or ObjectDisposedException) {
                Internals.Log?.Warning("Listing {0} for a search failed: {1}", Connection.Name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The walk is breadth-first and uses a queue of folder paths. The cancellation check
        /// throws OperationCanceledException, which Load catches.
        /// </summary>
        private List<FileStoreEntry> Walk(IFileStore store, string startPath, CancellationToken cancellationToken) {
            var result = new List<FileStoreEntry>();
            var pending = new Queue<string>();
            pending.Enqueue(startPath);
            while (pending.Count > 0) {
                cancellationToken.ThrowIfCancellationRequested();
                string folder = pending.Dequeue();
                try {
                    // ToList reads each folder's listing completely inside the try, so errors
                    // raised during enumeration are caught for that folder.
                    foreach (FileStoreEntry entry in store.Enumerate(folder, recurse: false, cancellationToken).ToList()) {
                        result.Add(entry);
                        if (entry.IsDirectory) pending.Enqueue(entry.RelativePath);
                    }
                } catch (Exception ex) when ((ex is IOException or System.Net.Http.HttpRequestException or UnauthorizedAccessException or TimeoutException) && folder != startPath) {
                    // An unreadable *subfolder* is left out; an unreadable starting folder still fails
                    // the row, since then there is nothing to search at all.
                    Internals.Log?.Warning("Listing {0} in {1} for a search failed: {2}", folder, Connection.Name, ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Example with startPath "a" and the single file "a\b\c.txt": prefix is "a", the first
        /// parent is "a\b", which is longer than the prefix and not yet known, so it is added as a
        /// folder. The next parent is "a", whose length does not exceed the prefix, so the loop
        /// stops.
        /// </summary>
        internal static List<FileStoreEntry> WithFolders(List<FileStoreEntry> entries, string startPath) {
            string prefix = startPath.Trim('\\');
            var known = new HashSet<string>(entries.Where(e => e.IsDirectory).Select(e => e.RelativePath.Trim('\\')), StringComparer.Ordinal);
            var result = new List<FileStoreEntry>(entries.Count);
            foreach (FileStoreEntry entry in entries) {
                result.Add(entry);
                string path = entry.RelativePath.Trim('\\');
                int slash = path.LastIndexOf('\\');
                while (slash > 0) {
                    path = path[..slash];
                    // Stops at StartPath: folders above the folder being searched are likely not to be wanted as hits.
                    if (path.Length <= prefix.Length || !known.Add(path)) break;
                    result.Add(new FileStoreEntry(path, IsDirectory: true, 0, DateTime.MinValue));
                    slash = path.LastIndexOf('\\');
                }
            }
            return result;
        }
    }
}
