/*
 * Pulls every size bucket that holds a remote file out of the caller's bySize dictionary and turns
 * those buckets into duplicate groups. Remote files in buckets that also hold a local file first
 * get a SHA-256 in one of two ways. In Checksums mode it is a checksum stored at the remote place,
 * fetched one file at a time. In Download mode the content is read and hashed, two files at a
 * time, and both paths write into one shared objectHashes map. Each bucket's local files are then
 * hashed and grouped with the hashed remotes by equal hash. Remotes left without a hash are paired
 * with a free local by name and modified time, and those groups are flagged probable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates
{
    /// <summary>
    /// Gruppiert Kandidaten gleicher Größe, bei denen mindestens einer auf einem entfernten
    /// Datenträger liegt. Je nach Einstellung des Ortes wird die dort gespeicherte SHA-256
    /// übernommen, die entfernte Datei gelesen und gehasht oder nur Name, Größe und Änderungszeit verglichen.
    /// Treffer nur nach Name, Größe und Änderungszeit gelten als wahrscheinlich, nicht als sicher.
    /// </summary>
    internal static class DuplicateRemoteMatcher
    {
        /// <summary>
        /// Used as MaxDegreeOfParallelism, so at most two remote files are read and hashed at the
        /// same time.
        /// </summary>
        private const int DownloadsAtOnce = 2;

        // Wird aufgerufen, bevor der Inhalt einer entfernten Datei gelesen wird.
        internal static Action<FileObject>? ContentRead { get; set; }

        /// <summary>
        /// Nimmt alle Größengruppen mit remoten Kandidaten aus bySize heraus und fügt die,
        /// die auch lokale Kandidaten enthalten, zu Treffern zusammen.
        /// </summary>
        public static List<DuplicateGroup> Match(Dictionary<long, List<FileObject>> bySize, DuplicateSearchScope? scope, CancellationToken cancellationToken)
        {
            List<DuplicateGroup> result = [];

            // Buckets holding only remote files are also taken, so they leave bySize but yield no
            // group, because the loop below skips buckets with no local.
            var affected = bySize.Where(entry => entry.Value.Any(file => file.IsRemote)).ToList();

            List<FileObject> remotes;
            // This changes the caller's dictionary; it is safe here only because affected was
            // copied with ToList first.
            foreach (var entry in affected)
                bySize.Remove(entry.Key);

            // Only remotes that share a bucket with a local file are hashed or downloaded, so
            // remote-only buckets cost no network reads.
            remotes = affected.Where(entry => entry.Value.Any(file => !file.IsRemote))
                .SelectMany(entry => entry.Value.Where(file => file.IsRemote)).ToList();

            // Keys compare by reference, so two distinct FileObject instances never share an
            // entry; the dictionary is concurrent because the parallel download loop writes to it.
            ConcurrentDictionary<FileObject, string> objectHashes = new(ReferenceEqualityComparer.Instance);

            foreach (FileObject remote in remotes.Where(file => ModeOf(file, scope) == DuplicateRemoteMode.Checksums))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string? sha = StoredSha256(remote, cancellationToken);
                if (sha != null)
                    objectHashes[remote] = sha;
            }

            // When the token is cancelled, Parallel.ForEach stops and throws
            // OperationCanceledException; the helpers let cancellation through instead of logging
            // it.
            Parallel.ForEach(remotes.Where(file => ModeOf(file, scope) == DuplicateRemoteMode.Download),
                new ParallelOptions { MaxDegreeOfParallelism = DownloadsAtOnce, CancellationToken = cancellationToken },
                remote =>
                {
                    // A null result leaves the remote out of objectHashes, so it can only be
                    // matched by name and time further down.
                    if (DownloadedSha256(remote, cancellationToken) is { } sha)
                        objectHashes[remote] = sha;
                });

            foreach (var bySizeEntry in affected)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var locals = bySizeEntry.Value.Where(file => !file.IsRemote).ToList();
                List<FileObject> remotesInEntry = [.. bySizeEntry.Value.Where(file => file.IsRemote)];

                if (locals.Count == 0)
                    continue;

                // Lokale Kopien werden nur gehasht, wenn es etwas gibt, womit sie verglichen werden können.
                bool hashLocals = remotesInEntry.Any(objectHashes.ContainsKey) || locals.Count > 1;
                Dictionary<FileObject, string> localHashes = new(ReferenceEqualityComparer.Instance);
                // Hashing is skipped only when there is a single local and no hashed remote, and
                // then only the name match below can group that bucket.
                if (hashLocals)
                {
                    foreach (FileObject local in locals)
                    {
                        string? sha = LocalSha256(local, cancellationToken);
                        if (sha != null)
                            localHashes[local] = sha;
                    }
                }

                HashSet<FileObject> groupedHere = new(ReferenceEqualityComparer.Instance);

                IEnumerable<FileObject> withSha = locals.Where(localHashes.ContainsKey)
                    .Concat(remotesInEntry.Where(objectHashes.ContainsKey));

                // Only locals are in localHashes, and the filter above guarantees every remote
                // reaching the fallback is in objectHashes; case is ignored in case a stored
                // checksum is not lowercase.
                foreach (var cut in withSha.GroupBy(
                    file => localHashes.TryGetValue(file, out string? sha) ? sha : objectHashes[file],
                    StringComparer.OrdinalIgnoreCase))
                {
                    List<FileObject> members = [.. cut];
                    // A group of two locals with equal hash and no remote also becomes a group,
                    // while a group holding one file, or only remotes, is dropped.
                    FileObject? anchor = members.FirstOrDefault(file => !file.IsRemote);
                    if (anchor == null || members.Count < 2)
                        continue;

                    result.Add(new DuplicateGroup(anchor, new FileObjectCollection(members.Where(file => !ReferenceEquals(file, anchor)))));
                    // Marking these files stops a local that already has a hash match from being
                    // used again as anchor in the name match.
                    groupedHere.UnionWith(members);
                }

                // Remote ohne Prüfsumme werden nur über Name, Größe und Änderungszeit zugeordnet und
                // gelten deshalb als wahrscheinliche Treffer.
                foreach (var namedGroup in remotesInEntry.Where(file => !objectHashes.ContainsKey(file))
                    .GroupBy(file => file.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                {
                    // Only the first free local with the same name and modified time becomes the
                    // anchor; further locals with that name stay unmatched for this remote group.
                    FileObject? local = locals.FirstOrDefault(file => !groupedHere.Contains(file)
                        && string.Equals(file.Name, namedGroup.Key, StringComparison.OrdinalIgnoreCase)
                        && namedGroup.Any(remote => remote.LastWriteTimeUtc == file.LastWriteTimeUtc));
                    if (local == null)
                        continue;

                    // Only remotes whose modified time equals the anchor's join the group; for
                    // example, remotes "a.txt" at T1 and T2 with a local "a.txt" at T1 give a
                    // group with just the T1 remote.
                    result.Add(new DuplicateGroup(local, new FileObjectCollection(namedGroup.Where(remote => remote.LastWriteTimeUtc == local.LastWriteTimeUtc))) { IsProbable = true });
                    groupedHere.Add(local);
                }
            }

            return result;
        }

        // Ohne Angabe des Ortes zählen nur Name, Größe und Änderungszeit.
        private static DuplicateRemoteMode ModeOf(FileObject remote, DuplicateSearchScope? scope)
        {
            return scope?.PlaceOf(remote)?.RemoteMode ?? DuplicateRemoteMode.SizeAndName;
        }

        private static string? StoredSha256(FileObject remote, CancellationToken cancellationToken)
        {
            try
            {
                // With no location, no checksum can be fetched and the remote falls back to name
                // matching.
                if (!RemoteConnection.TryGetLocation(remote.AnchorObject, out var connection, out var relativePath))
                    return null;

                // A store that does not implement IChecksummedFileStore yields null, the same as a
                // missing checksum.
                return connection.Use<string?>(store => store is IChecksummedFileStore checksummed
                    ? checksummed.GetStoredSha256(relativePath, cancellationToken)
                    : null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Every failure except cancellation is only logged at debug level and treated as
                // "no checksum".
                Internals.Log?.Debug("DuplicateRemoteMatcher: no stored checksum of " + remote.FullPath + ": " + ex.Message);
                return null;
            }
        }

        private static string? DownloadedSha256(FileObject remote, CancellationToken cancellationToken)
        {
            try
            {
                if (!RemoteConnection.TryGetLocation(remote.AnchorObject, out var connection, out var relativePath))
                    return null;

                // This runs on the parallel worker threads, so a handler may be called by two
                // threads at once.
                ContentRead?.Invoke(remote);
                return connection.Use<string>(store =>
                {
                    using Stream stream = store.OpenRead(relativePath, cancellationToken);
                    // Lowercase hex matches the format of LocalSha256, so equal content gives
                    // equal keys.
                    return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Internals.Log?.Debug("DuplicateRemoteMatcher: " + remote.FullPath + " could not be read: " + ex.Message);
                return null;
            }
        }

        private static string? LocalSha256(FileObject local, CancellationToken cancellationToken)
        {
            try
            {
                // Checked before each local file is opened, so cancelling stops a long run of
                // local hashing between files.
                cancellationToken.ThrowIfCancellationRequested();
                using FileStream stream = new(local.FullPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 256 * 1024, FileOptions.SequentialScan);
                // Only IOException and UnauthorizedAccessException are caught below; any other
                // exception leaves Match.
                return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Internals.Log?.Debug("DuplicateRemoteMatcher: " + local.FullPath + " could not be read: " + ex.Message);
                return null;
            }
        }
    }
}
