using System.IO;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// One group of equal files in the review: its members, which one is kept (and why), and which copies
/// are chosen for removal. Members in owned locations are never offered for removal.
/// </summary>
public sealed class DuplicateGroupVM : ObservableObject
{
    private readonly DuplicatesWizardVM _owner;
    private readonly FileObject _anchor;

    public DuplicateGroupVM(DuplicatesWizardVM owner, FileObject anchor, FileObject targetFolder)
    {
        _owner = owner;
        _anchor = anchor;
        DuplicateSearchScope? scope = DuplicateSearchScope.Of(targetFolder);
        ShowsPlaces = scope is { Places.Count: > 1 };
        Files = (anchor.DuplicatesOfThisFile?.ToList() ?? new List<FileObject>())
            .Prepend(anchor)
            .Select(file => new DuplicateFileVM(this, file, OwnedLocations.Of(file, targetFolder)) { Place = scope?.PlaceOf(file) })
            .ToList();
        Places = Files.Select(file => file.Place).OfType<DuplicatePlace>().Distinct().ToList();
        EnforceKeeper();
    }

    public IReadOnlyList<DuplicateFileVM> Files { get; }

    public string Name => _anchor.Name ?? string.Empty;

    public int FileCount => Files.Count;

    /// <summary>The copies that may be removed: all but one, and none in an owned location.</summary>
    public int OfferedCount => OwnedLocations.Offered(Files.Count, Files.Count(file => file.IsInOwnedLocation));

    public long WastedBytes => _anchor.Size * OfferedCount;

    internal DuplicateSelection Selection => _owner.Selection;

    /// <summary>Whether the members show the place they lie in (a search over several places).</summary>
    public bool ShowsPlaces { get; }

    /// <summary>The places the members lie in.</summary>
    public IReadOnlyList<DuplicatePlace> Places { get; }

    /// <summary>The members lie in more than one place.</summary>
    public bool SpansPlaces => Places.Count > 1;

    public int SelectedCount => Files.Count(file => file.IsMarkedForRemoval);

    public long SelectedBytes => Files.Where(file => file.IsMarkedForRemoval).Sum(file => file.FileObject.Size);

    private DuplicateFileVM? Keeper => Files.FirstOrDefault(file => file.IsKept);

    /// <summary>
    /// Chooses the member to keep by <paramref name="rule"/> and marks every other offered member; with a
    /// compared folder the copies in it are removed and the ones outside it kept.
    /// </summary>
    public void ApplyRule(DuplicateSelectionRule rule, FileObject? comparedFolder)
    {
        if (rule == DuplicateSelectionRule.Manual)
        {
            EnforceKeeper();
            return;
        }

        List<DuplicateFileVM> offered = Files.Where(file => !file.IsInOwnedLocation).ToList();
        (DuplicateFileVM keeper, string reason) = Files.FirstOrDefault(file => file.IsInOwnedLocation) is { } owned
            ? (owned, Resources.Dup_KeepReason_Owned)
            : rule switch
            {
                DuplicateSelectionRule.KeepNewest => (offered.OrderByDescending(file => file.FileObject.ModifiedDate).First(), Resources.Dup_KeepReason_Newest),
                DuplicateSelectionRule.KeepOldest => (offered.OrderBy(file => file.FileObject.ModifiedDate).First(), Resources.Dup_KeepReason_Oldest),
                _ => OriginalOf(offered, comparedFolder),
            };

        foreach (DuplicateFileVM file in Files)
        {
            file.IsKept = ReferenceEquals(file, keeper);
            file.KeepReason = file.IsKept ? reason : string.Empty;
            bool inCompared = comparedFolder == null || DuplicateSearchScope.IsSameOrBelow(file.FileObject, comparedFolder);
            Selection.Set(file.FileObject, !file.IsKept && !file.IsInOwnedLocation && inCompared);
        }
        NotifySelectionChanged();
    }

    /// <summary>
    /// The original of a group: outside the compared folder when one is given, else a copy that is not in a
    /// Downloads or Backup folder, else the shortest path.
    /// </summary>
    internal static (DuplicateFileVM Keeper, string Reason) OriginalOf(IReadOnlyList<DuplicateFileVM> files, FileObject? comparedFolder)
    {
        if (comparedFolder != null && files.FirstOrDefault(file => !DuplicateSearchScope.IsSameOrBelow(file.FileObject, comparedFolder)) is { } outside)
            return (outside, Resources.Dup_KeepReason_OutsideCompared);
        var byPath = files.OrderBy(file => file.FileObject.FullPath?.Length ?? 0).ToList();
        if (byPath.FirstOrDefault(file => !InDownloadsOrBackup(file.FileObject.FullPath)) is { } plain
            && byPath.Any(file => InDownloadsOrBackup(file.FileObject.FullPath)))
            return (plain, Resources.Dup_KeepReason_NotDownloadsOrBackup);
        return (byPath[0], Resources.Dup_KeepReason_ShortestPath);
    }

    private static bool InDownloadsOrBackup(string? path) =>
        path != null && path.Split(Path.DirectorySeparatorChar).Any(part =>
            part.Equals("Downloads", StringComparison.OrdinalIgnoreCase) || part.Contains("Backup", StringComparison.OrdinalIgnoreCase));

    /// <summary>Unmarks every member.</summary>
    public void ClearSelection()
    {
        foreach (DuplicateFileVM file in Files)
            Selection.Set(file.FileObject, false);
        NotifySelectionChanged();
    }

    /// <summary>Keeps one member at all times: the kept one, else the first unmarked, else the first.</summary>
    public void EnforceKeeper()
    {
        DuplicateFileVM keeper = Keeper
            ?? Files.FirstOrDefault(file => file.IsInOwnedLocation)
            ?? Files.FirstOrDefault(file => !file.IsMarkedForRemoval)
            ?? Files[0];
        if (!keeper.IsKept)
        {
            keeper.IsKept = true;
            if (keeper.KeepReason.Length == 0)
                keeper.KeepReason = keeper.IsInOwnedLocation ? Resources.Dup_KeepReason_Owned : Resources.Dup_KeepReason_ShortestPath;
        }
        Selection.Set(keeper.FileObject, false);
    }

    /// <summary>The user keeps <paramref name="file"/>; the member kept before may now be removed.</summary>
    public void SetKeeper(DuplicateFileVM file)
    {
        foreach (DuplicateFileVM member in Files)
        {
            if (ReferenceEquals(member, file))
                continue;
            if (member.IsKept)
            {
                member.IsKept = false;
                member.KeepReason = string.Empty;
            }
        }
        file.IsKept = true;
        file.KeepReason = Resources.Dup_KeepReason_ByHand;
        NotifySelectionChanged();
    }

    public void NotifySelectionChanged()
    {
        RaisePropertyChanged(nameof(SelectedCount));
        RaisePropertyChanged(nameof(SelectedBytes));
        _owner.OnSelectionChanged();
    }

    /// <summary>Stops following the members (the group leaves the review).</summary>
    public void Detach()
    {
        foreach (DuplicateFileVM file in Files)
            file.Detach();
    }
}
