
namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates;

/// <summary>The proposed deletion set for one duplicate group.</summary>
public sealed class DuplicateCleanUpGroup(FileObject keeper, IReadOnlyList<FileObject> remove)
{
    /// <summary>The member to keep.</summary>
    public FileObject Keeper { get; } = keeper;

    /// <summary>The members that would be deleted to leave one copy behind.</summary>
    public IReadOnlyList<FileObject> Remove { get; } = remove;
}
