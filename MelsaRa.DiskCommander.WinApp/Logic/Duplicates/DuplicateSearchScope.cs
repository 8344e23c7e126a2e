using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using MelsaRa.DiskCommander.LibEngine.Configuration;

namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates;

/// <summary>One place a duplicate search covers: its root, whether it is a reference (kept) place, and how it is read.</summary>
public sealed class DuplicatePlace
{
    public DuplicatePlace(FileObject root, bool isReference)
        : this(root, isReference, null, null)
    {
    }

    /// <param name="skipCloudFiles">Whether files kept only online are left out; null takes the setting.</param>
    /// <param name="remoteMode">How a remote storage is compared; null takes the default of the root.</param>
    public DuplicatePlace(FileObject root, bool isReference, bool? skipCloudFiles, DuplicateRemoteMode? remoteMode)
    {
        Root = root;
        IsReference = isReference;
        SkipCloudFiles = skipCloudFiles ?? SharedConfig.UserSettings.DuplicatesSkipCloudFiles;
        RemoteMode = remoteMode ?? DefaultRemoteMode(root);
    }

    public FileObject Root { get; }
    public string Name => Root.Name ?? Root.FullPath ?? string.Empty;
    public bool IsReference { get; }
    public bool SkipCloudFiles { get; }
    public DuplicateRemoteMode RemoteMode { get; }

    /// <summary>
    /// A remote storage that keeps checksums (S3) is compared by them; any other by name, size and date.
    /// </summary>
    public static DuplicateRemoteMode DefaultRemoteMode(FileObject node) =>
        node.RemoteStorageConnection?.IsS3 == true ? DuplicateRemoteMode.Checksums : DuplicateRemoteMode.SizeAndName;

    /// <summary>Whether <paramref name="file"/> lies in this place.</summary>
    public bool Contains(FileObject file) => DuplicateSearchScope.IsSameOrBelow(file, Root);
}

/// <summary>
/// The places of a search over more than one place: a node of its own stands for the search (it holds the
/// found groups), and the scope attached to it says which places it covers.
/// </summary>
public sealed class DuplicateSearchScope
{
    private static readonly ConditionalWeakTable<FileObject, DuplicateSearchScope> Scopes = new();
    private readonly ConditionalWeakTable<FileObject, object> _probable = new();

    private DuplicateSearchScope(FileObject node, IReadOnlyList<DuplicatePlace> places)
    {
        Node = node;
        Places = places;
    }

    /// <summary>The node the search runs on and its groups hang at.</summary>
    public FileObject Node { get; }

    public IReadOnlyList<DuplicatePlace> Places { get; }

    /// <summary>The scope of a search node; null for any other node.</summary>
    public static DuplicateSearchScope? Of(FileObject? node) =>
        node != null && Scopes.TryGetValue(node, out DuplicateSearchScope? scope) ? scope : null;

    /// <summary>A new search over <paramref name="places"/>, with a node of its own beside them.</summary>
    public static DuplicateSearchScope Create(IReadOnlyList<DuplicatePlace> places)
    {
        FileObject parent = FileObject.Computer ?? FileObject.Root ?? throw new InvalidOperationException("The drives are not enumerated yet.");
        string name = string.Join(", ", places.Select(place => place.Root.Name));
        DateTime now = DateTime.Now;
        var node = new FileObject(parent, name, isDirectory: true, FileAttributes.Directory, now, now, 0, 0)
        {
            IsFolderAnalyzed = true,
        };
        var scope = new DuplicateSearchScope(node, places.ToList());
        Scopes.AddOrUpdate(node, scope);
        return scope;
    }

    /// <summary>
    /// A search over a group of drives (such as Local drives) covers each analyzed drive of the group as a
    /// place of its own; a search on one drive or folder keeps its single root.
    /// </summary>
    public static void BeforeSearch(FileObject node)
    {
        if (!node.IsSubRoot || Of(node) != null)
            return;
        var places = (node.LoadedChildren ?? (IEnumerable<FileObject>)[]).ToList()
            .Where(child => child.IsVolume && child.IsFolderAnalyzed)
            .Select(child => new DuplicatePlace(child, false))
            .ToList();
        if (places.Count > 0)
            Scopes.AddOrUpdate(node, new DuplicateSearchScope(node, places));
    }

    /// <summary>Whether <paramref name="node"/> is the root of one of the places (it is walked as that place).</summary>
    public bool IsPlaceRoot(FileObject node) => Places.Any(place => ReferenceEquals(place.Root, node));

    /// <summary>The place <paramref name="file"/> lies in; the innermost when places nest.</summary>
    public DuplicatePlace? PlaceOf(FileObject file) =>
        Places.Where(place => place.Contains(file)).OrderByDescending(place => place.Root.FullPath?.Length ?? 0).FirstOrDefault();

    /// <summary>Flags a group (by its anchor) as matched by name, size and modified time only.</summary>
    public void MarkProbable(FileObject anchor) => _probable.AddOrUpdate(anchor, true);

    public bool IsProbable(FileObject anchor) => _probable.TryGetValue(anchor, out _);

    internal static bool IsSameOrBelow(FileObject node, FileObject root)
    {
        for (FileObject? folder = node; folder != null; folder = folder.Parent)
            if (ReferenceEquals(folder, root))
                return true;
        // Places restored from a saved result are not linked to the live tree: the path decides.
        string? path = node.FullPath, rootPath = root.FullPath;
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(rootPath))
            return false;
        rootPath = rootPath.TrimEnd('\\', '/');
        return path.Equals(rootPath, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>A set of equal files: the anchor (shortest path) and its copies.</summary>
public sealed class DuplicateGroup
{
    public DuplicateGroup(FileObject anchor, FileObjectCollection copies)
    {
        Anchor = anchor;
        Copies = copies;
    }

    public FileObject Anchor { get; }
    public FileObjectCollection Copies { get; }

    /// <summary>Matched by name, size and modified time only (remote places compared without content).</summary>
    public bool IsProbable { get; init; }
}

/// <summary>The copies chosen for removal in the review; the one being shown is <see cref="Shown"/>.</summary>
public sealed class DuplicateSelection
{
    private readonly HashSet<FileObject> _files = new(ReferenceEqualityComparer.Instance);

    /// <summary>The selection the review shows; FileObject.IsDuplicateSelected reads it.</summary>
    public static DuplicateSelection? Shown { get; set; }

    public int Count => _files.Count;

    public bool Contains(FileObject file) => _files.Contains(file);

    /// <summary>Selects or unselects a file and tells the file, so its views follow.</summary>
    public void Set(FileObject file, bool selected)
    {
        if (selected ? _files.Add(file) : _files.Remove(file))
            file.NotifyDuplicateSelectedChanged();
    }
}

/// <summary>
/// The first part of a search over places: every place that has not been analyzed (or is to be analyzed
/// again) is analyzed; then <see cref="Ready"/> hands on the scope of the places that could be read, or
/// <see cref="NothingToSearch"/> tells that none could.
/// </summary>
public sealed class DuplicateSearchRun
{
    private readonly DuplicateSearchScope _scope;
    private readonly HashSet<FileObject> _again;
    private int _pending;
    private bool _stopped;

    public DuplicateSearchRun(DuplicateSearchScope scope, IReadOnlyList<FileObject> analyseAgain)
    {
        _scope = scope;
        _again = new HashSet<FileObject>(analyseAgain, ReferenceEqualityComparer.Instance);
    }

    public IReadOnlyList<DuplicatePlace> Places => _scope.Places;

    public event Action<DuplicateSearchScope>? Ready;
    public event Action? NothingToSearch;

    public void Start()
    {
        var toAnalyse = Places
            .Where(place => !place.Root.IsRemote && (_again.Contains(place.Root) || !place.Root.IsFolderAnalyzed))
            .ToList();
        _pending = toAnalyse.Count;
        if (_pending == 0)
        {
            Finish();
            return;
        }
        foreach (DuplicatePlace place in toAnalyse)
        {
            place.Root.StartScan(state =>
            {
                if ((state is FileObject.ScanProgressState.StateType.Finished or FileObject.ScanProgressState.StateType.Cancelled)
                    && Interlocked.Decrement(ref _pending) == 0)
                    Finish();
            }, _again.Contains(place.Root));
        }
    }

    /// <summary>Abandons the run; nothing is raised any more.</summary>
    public void Stop() => _stopped = true;

    private void Finish()
    {
        if (_stopped)
            return;
        var readable = Places.Where(place => place.Root.IsFolderAnalyzed || place.Root.IsRemote).ToList();
        if (readable.Count == 0)
            NothingToSearch?.Invoke();
        else
            Ready?.Invoke(readable.Count == Places.Count ? _scope : DuplicateSearchScope.Create(readable));
    }
}
