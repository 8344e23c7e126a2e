using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using MelsaRa.DiskCommander.LibEngine.Search;
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.DiskCommander.WinApp.Logic;

/// <summary>
/// Searches the archives of a drive - their content is searchable like a drive itself.
/// LibEngine's engine walks file systems; this reads the entries of every archive and filters
/// them through the query's metadata and name criteria and - where asked - the path the
/// entry would carry once found.
/// </summary>
internal sealed class ArchiveSearch : IArchiveSearch
{
    private ArchiveSearch() { }

    /// <summary>The one instance - holds no state of its own.</summary>
    public static readonly ArchiveSearch Instance = new();

    /// <summary>
    /// Collects every entry of <paramref name="archivePaths"/> that matches the query.
    /// <paramref name="examined"/> counts entries whether they matched or not.
    /// </summary>
    public IReadOnlyList<SearchHit> Search(string volumeRoot, IReadOnlyList<string> archivePaths, SearchQuery query, CancellationToken cancellationToken, out long examined)
    {
        // A new source for each search. Hit indexes point into this source's list, so they only
        // mean something together with it.
        var Source = new ArchiveHitSource(volumeRoot);
        var Hits = new List<SearchHit>();
        var NeedsFullPath = query.RequiresFullPath;
        examined = 0;
        foreach (var Archive in archivePaths)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            // Every entry counts toward examined before it is filtered.
            foreach (var (PathInArchive, Entry) in ArchiveFiles.ReadAllEntries(Archive))
            {
                // Cancellation is checked only every 4096 entries to keep the loop cheap. The
                // break only leaves this archive, and the outer check then stops the rest.
                if (++examined % 4096 == 0 && cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                var CreationTicks = ToFiletime(Entry.CreationTime);
                var ModificationTicks = ToFiletime(Entry.LastWriteTime);
                var Attributes = (uint)Entry.FileAttributes;
                // The cheap metadata and name filters come first. The full path string is only
                // built for entries that pass both.
                if (!query.MatchesMetadata(Entry.IsDirectory, Entry.Size, Entry.SizeOnDisk, CreationTicks, ModificationTicks, Attributes)
                    || !query.MatchesName(Entry.Name.AsSpan()))
                {
                    continue;
                }
                // Separators inside the archive are normalised, so a hit reads like a file path
                // such as C:\a.zip\dir\x.jpg. Backslashes already in PathInArchive are left as
                // they are.
                var FullPath = Archive + Path.DirectorySeparatorChar + PathInArchive.Replace('/', Path.DirectorySeparatorChar);
                // The full-path test only runs when the query needs it.
                if (NeedsFullPath && !query.MatchesFullPath(Entry.Name.AsSpan(), FullPath.AsSpan(), true))
                {
                    continue;
                }
                Hits.Add(new SearchHit(Source, Source.Add(FullPath, Entry, CreationTicks, ModificationTicks, Attributes)));
            }
        }
        return Hits;
    }

    // A FileTime a 7z could not be decoded into may lie far outside DateTime's range - which
    // reads as "was not recorded", not as a crash in the scan of an archive.
    private static long ToFiletime(DateTime Time)
    {
        try
        {
            // An unset time gives 0, the same value as an out-of-range one.
            return Time == default ? 0 : Time.ToFileTime();
        }
        catch (ArgumentOutOfRangeException)
        {
            return 0;
        }
    }

    /// <summary>True when a snapshot hit belongs to an archive - the results list shows its icon.</summary>
    public static bool IsArchiveHit(SearchHit hit)
    {
        return hit.Source is ArchiveHitSource;
    }
}

/// <summary>An archive's entries as search results.</summary>
internal sealed class ArchiveHitSource : ISearchHitSource
{
    private readonly List<Entry> Entries = [];

    public ArchiveHitSource(string volumeRoot)
    {
        VolumeRoot = volumeRoot;
    }

    internal int Add(string fullPath, ArchiveFile entry, long creation, long lastWrite, uint attributes)
    {
        Entries.Add(new Entry(entry.Name, fullPath, entry.Size, entry.SizeOnDisk, creation, lastWrite, attributes, entry.IsDirectory));
        // The index handed to SearchHit is this entry's position in the list. Entries are only
        // ever appended, so earlier indexes stay valid.
        return Entries.Count - 1;
    }

    public string VolumeRoot { get; }

    public string GetName(int index) => Entries[index].Name;

    public string GetFullPath(int index) => Entries[index].FullPath;

    public long GetSize(int index) => Entries[index].Size;

    public long GetAllocatedSize(int index) => Entries[index].AllocatedSize;

    public long GetCreationFiletime(int index) => Entries[index].Creation;

    public long GetLastWriteFiletime(int index) => Entries[index].LastWrite;

    public uint GetAttributes(int index) => Entries[index].Attributes;

    public bool IsDirectory(int index) => Entries[index].IsDirectory;

    private readonly record struct Entry(string Name, string FullPath, long Size, long AllocatedSize, long Creation, long LastWrite, uint Attributes, bool IsDirectory);
}
