using MelsaRa.DiskCommander.WinApp.Logic;

namespace MelsaRa.DiskCommander.WinApp;

public partial class FileObject
{
    /// <summary>A background tree sweep of <paramref name="folder"/> is under way: a children read joins it.</summary>
    private static void AddReadTreeBuild(FileObject folder, DirectoryReadTree tree) =>
        ChildrenBuildsInFlight.TryAdd(folder, 0);

    private static void RemoveReadTreeBuild(FileObject folder) =>
        ChildrenBuildsInFlight.TryRemove(folder, out _);
}
