namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// One row in the <em>Folder size increases</em> section of the
/// snapshot compare result. <see cref="DeltaText"/> is pre-formatted
/// as a signed byte size, so the view doesn't need its own converter.
/// </summary>
public sealed class FolderGrowthVM
{
    public FolderGrowthVM(string path, long delta)
    {
        Path = path;
        // The delta is formatted once here with its sign kept, so a negative delta reads as a
        // shrink. A later change to the delta needs a new instance.
        DeltaText = SnapshotsVM.FormatSignedBytes(delta);
    }

    public string Path { get; }
    public string DeltaText { get; }
}
