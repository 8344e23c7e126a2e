using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskCommander.LibEngine.Configuration;

namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates;

/// <summary>
/// Persists the last completed duplicate search on this machine, so the results
/// survive a restart. On startup they're rebuilt into the same
/// FileObjectCollection the screen filled, so viewing, verifying and deleting all
/// work exactly as right after a search. Copies that changed since are marked,
/// copies below a searched place that has gone are kept but marked unchecked.
/// One result can be saved at a time - each new duplicate search replaces the
/// previous one. It lives LOCALLY (%LOCALAPPDATA%) - results are this computer's.
/// </summary>
public static class DuplicateResultStore
{
    /// <summary>
    /// Stored in every saved file; Load returns null for any other number, so a layout change must
    /// raise it.
    /// </summary>
    private const int Version = 1;

    /// <summary>Test hook: override the storage path. Leave null in real use.</summary>
    internal static string? TestPath { get; set; }

    // Files whose state differs from what the last search saw, recorded when the
    // result is restored - keys compare by reference (see ConditionalWeakTable).
    private static readonly ConditionalWeakTable<FileObject, object> Changed = [];

    // Files below a searched place that is gone since the search - they can't
    // be checked, so they stay in their groups and are marked.
    private static readonly ConditionalWeakTable<FileObject, object> Unchecked = [];

    /// <summary>
    /// The test hook wins over the real place under the local application data folder.
    /// </summary>
    private static string? FilePath =>
        TestPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelsaRa", "QuareTo", "Duplicates", "last-result.json.gz");

    public static bool HasSaved => File.Exists(FilePath);

    /// <summary>True when restoring found this file already changed since the search.</summary>
    public static bool IsChangedSince(FileObject file) => Changed.TryGetValue(file, out _);

    /// <summary>True when restoring couldn't check this file because its searched place is gone.</summary>
    public static bool IsUnchecked(FileObject file) => Unchecked.TryGetValue(file, out _);

    /// <summary>
    /// Saves the result of a finished search.
    /// </summary>
    public static void Save(FileObject searched)
    {
        try
        {
            FileObjectCollection? groups = searched.Duplicates;
            if (groups == null || groups.Count == 0)
                return;
            // The places the search ran over, with their compare settings.
            DuplicateSearchScope? scope = DuplicateSearchScope.Of(searched);
            // With no scope, the searched node itself is the only place, taking the cloud setting
            // from the current user settings.
            List<SavedPlace> places = scope == null
                ? [new SavedPlace(searched.FullPath, false, SharedConfig.UserSettings.DuplicatesSkipCloudFiles)]
                : [.. scope.Places.Select(place => new SavedPlace(place.Root.FullPath, place.IsReference,
                    place.SkipCloudFiles))];
            var saved = new List<List<SavedFile>>();
            var savedProbable = new List<int>();
            DuplicateSearchScope? probableScope = DuplicateSearchScope.Of(searched);
            for (int index = 0; index < groups.Count; index++)
            {
                FileObject file = groups[index];
                var group = new List<SavedFile>();
                // The anchor comes first, so on restore copies[0] becomes the anchor again; ToList
                // copies the duplicates before Prepend.
                foreach (FileObject copy in (file.DuplicatesOfThisFile ?? []).ToList().Prepend(file))
                {
                    // A copy on a remote computer can't be checked here, so the
                    // size and date it was found with are saved.
                    if (copy.IsRemote)
                        group.Add(new SavedFile(copy.FullPath, copy.Size, copy.ModifiedDate.ToUniversalTime()));
                    else
                    {
                        // Local copies store the size and time read from disk now, not the
                        // remembered ones, so Restore compares against the state at save time.
                        var info = new FileInfo(copy.FullPath);
                        if (info.Exists)
                            group.Add(new SavedFile(copy.FullPath, info.Length, info.LastWriteTimeUtc));
                    }
                }
                // A group that lost all but one copy has nothing left to show.
                if (group.Count > 1)
                {
                    // Remember which groups were only probable matches.
                    if (probableScope?.IsProbable(file) == true)
                        savedProbable.Add(saved.Count);
                    // Probable indexes point into saved, not groups, because groups that shrank
                    // below two copies are skipped; e.g. dropping group 1 makes the old group 2
                    // index 1.
                    saved.Add(group);
                }
            }
            // Without a completion time the save time stands in; stored as UTC so a time zone
            // change doesn't shift it.
            DateTime searchedAt = (searched.DuplicateSearchCompletedTime ?? DateTime.Now).ToUniversalTime();
            var result = new SavedResult(Version, searchedAt, places, saved, savedProbable);
            string path = FilePath!;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Write a temp file and move it into place, so a crash mid-save
            // can't leave a half-written (and unreadable) result behind.
            string part = path + ".tmp";
            // The streams must be closed before the move, which the using block ends ahead of
            // File.Move.
            using (FileStream stream = File.Create(part))
            using (var zipped = new GZipStream(stream, CompressionLevel.Fastest))
                JsonSerializer.Serialize(zipped, result);
            File.Move(part, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or NotSupportedException)
        {
            // A failed save is only logged; the previous saved result, if any, stays as it was.
            Internals.Log?.Debug("DuplicateResultStore.Save: " + e.Message);
        }
    }

    /// <summary>Deletes the saved result (a new search replaces it).</summary>
    public static void Forget()
    {
        try
        {
            // File.Delete doesn't throw for a file that doesn't exist, so forgetting with nothing
            // saved is harmless.
            File.Delete(FilePath!);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Internals.Log?.Debug("DuplicateResultStore.Forget: " + e.Message);
        }
    }

    /// <summary>
    /// Rebuilds the saved result. The returned FileObject's Duplicates is the
    /// same group collection the screen filled from a search, so viewing,
    /// verifying and deleting all work exactly as right after one. Copies
    /// deleted since the search are dropped unless their searched place is
    /// gone (then they're kept and marked unchecked); changed ones are kept
    /// and marked. A group left with fewer than two files is dropped; if no
    /// group is left, the saved result is forgotten. The report says what
    /// happened.
    /// </summary>
    public static FileObject? Restore(out DuplicateRestoreReport? report)
    {
        report = null;
        SavedResult? result = Load();
        if (result == null || result.Places.Count == 0 ||
            FileObject.Computer is not { } computer)
        {
            return null;
        }
        // Rebuilt folders get this moment as their times, since their real times weren't saved.
        DateTime now = DateTime.Now;
        // The saved copies keep their folders, so rebuild the folder chain
        // below each searched place to rehang them into it.
        var folders = new Dictionary<string, FileObject>(StringComparer.OrdinalIgnoreCase);
        var points = new List<DuplicatePlace>();
        // Searched places that are gone since the search.
        var places = new List<string>();
        foreach (SavedPlace place in result.Places)
        {
            var place_node = new FileObject(computer, place.Path, isDirectory: true, FileAttributes.Directory, now, now, 0, 0)
            {
                IsFolderAnalyzed = true,
            };
            // Keys are trimmed so "D:\x\" and "D:\x" find the same node; FolderFor stops climbing
            // at these.
            folders[TrimEnd(place.Path)] = place_node;
            points.Add(new DuplicatePlace(place_node, place.IsReference, place.SkipCloudFiles, null));
            if (!Directory.Exists(place.Path))
                places.Add(place.Path);
        }
        var scope = DuplicateSearchScope.Create(points);
        var duplicateGroups = new FileObjectCollection();
        int dropped = 0, recomputed = 0;
        for (int groupIndex = 0; groupIndex < result.Groups.Count; groupIndex++)
        {
            List<SavedFile> group_files = result.Groups[groupIndex];
            var copies = new List<FileObject>();
            foreach (SavedFile saved in group_files)
            {
                string? folderPath = Path.GetDirectoryName(saved.Path);
                FileObject? folder = folderPath == null ? null : FolderFor(folderPath, folders, now);
                // FolderFor returns null when the copy isn't below any
                // searched place - it can't be shown.
                if (folder == null)
                    continue;
                // Checked before the existence test, because a gone place makes every copy under
                // it look deleted.
                bool under_gone_place = places.Any(place => IsBelow(saved.Path, place));
                var file_info = new FileInfo(saved.Path);
                // Deleted since the search - unless its place is gone, then
                // it can't be told.
                if (!under_gone_place && !file_info.Exists)
                    continue;
                var copy = new FileObject(folder, Path.GetFileName(saved.Path), isDirectory: false,
                    FileAttributes.Normal, saved.LastWriteUtc.ToLocalTime(),
                    saved.LastWriteUtc.ToLocalTime(), saved.Size, saved.Size);
                // Recorded with the saved size and time, not the current ones, so a later check
                // compares against what the search saw.
                DuplicateFingerprints.Record(copy, saved.Size, saved.LastWriteUtc);
                if (under_gone_place)
                    // The copy can't be checked, so it's kept and marked unchecked.
                    Unchecked.AddOrUpdate(copy, true);
                else if (file_info.Length != saved.Size || file_info.LastWriteTimeUtc != saved.LastWriteUtc)
                {
                    Changed.AddOrUpdate(copy, true);
                    recomputed++;
                }
                copies.Add(copy);
            }
            // A group needs an anchor and at least one duplicate; a lost group is counted in the
            // report.
            if (copies.Count < 2)
            {
                dropped++;
                continue;
            }
            FileObject gotAnchor = copies[0];
            FileObjectCollection dups = [.. copies.Skip(1)];
            gotAnchor.DuplicatesOfThisFile = dups;
            foreach (FileObject dup in dups)
                dup.AnchorForDuplicatesOfThisFile = gotAnchor;
            duplicateGroups.Add(gotAnchor);
            // groupIndex matches the saved indexes, as Groups are stored in the order probable
            // indexes were taken.
            if (result.Probable?.Contains(groupIndex) == true)
                scope.MarkProbable(gotAnchor);
        }
        if (duplicateGroups.Count == 0)
        {
            // Nothing worth showing remains, so the file is removed and later starts don't try
            // again.
            Forget();
            return null;
        }
        // The restored groups hang off the scope's node, just as after a search.
        scope.Node.Duplicates = duplicateGroups;
        scope.Node.DuplicateSearchCompletedTime = result.SearchedAtUtc.ToLocalTime();
        report = new DuplicateRestoreReport(result.SearchedAtUtc.ToLocalTime(), dropped, recomputed, places);
        return scope.Node;
    }

    // A corrupt or cut-off file just means "nothing saved", so one bad result
    // can never block starting up.
    private static SavedResult? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;
            using FileStream stream = File.OpenRead(FilePath);
            using var unzipped = new GZipStream(stream, CompressionMode.Decompress);
            var result = JsonSerializer.Deserialize<SavedResult>(unzipped);
            // A result from another layout version is ignored.
            return result?.Version == Version ? result : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or InvalidDataException or NotSupportedException)
        {
            Internals.Log?.Debug("DuplicateResultStore.Load: " + e.Message);
            return null;
        }
    }

    // Builds whatever of the chain downward is missing - the same folder
    // (path compared case-insensitively) always comes back. null when the
    // path isn't below any searched place.
    private static FileObject? FolderFor(string folderPath, Dictionary<string, FileObject> folders, DateTime now)
    {
        string path = TrimEnd(folderPath);
        if (folders.TryGetValue(path, out FileObject? existing))
            return existing;
        string? parentPath = Path.GetDirectoryName(path);
        // Stops at the root: GetDirectoryName of a root gives null, and a parent that isn't
        // shorter would recurse forever.
        if (parentPath == null || parentPath.Length >= path.Length)
            return null;
        FileObject? parent = FolderFor(parentPath, folders, now);
        if (parent == null)
            return null;
        var folder = new FileObject(parent, Path.GetFileName(path), isDirectory: true,
            FileAttributes.Directory, now, now, 0, 0)
        {
            IsFolderAnalyzed = true,
        };
        // Cached so copies in the same folder share one node; the lookup ignores case.
        folders[path] = folder;
        return folder;
    }

    // Drops trailing separators, but keeps a drive root such as "C:\" whole.
    private static string TrimEnd(string path) =>
        path.Length <= 3 ? path : path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// A separator is added to the prefix so "C:\Data" doesn't match "C:\Data2\file"; e.g.
    /// "C:\Data\a.txt" is below "C:\Data\".
    /// </summary>
    private static bool IsBelow(string path, string place)
    {
        string prefix = TrimEnd(place);
        if (!prefix.EndsWith(Path.DirectorySeparatorChar))
            prefix += Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Probable defaults to null so a file saved without that list still loads.
    /// </summary>
    private sealed record SavedResult(int Version, DateTime SearchedAtUtc, List<SavedPlace> Places,
        List<List<SavedFile>> Groups, List<int>? Probable = null);

    private sealed record SavedPlace(string Path, bool IsReference, bool SkipCloudFiles);

    private sealed record SavedFile(string Path, long Size, DateTime LastWriteUtc);
}
