namespace MelsaRa.DiskCommander.WinApp.Logic.Navigation;

/// <summary>
/// A place to navigate to from the back/forward or recent-folder history.
/// </summary>
public abstract record Destination
{
    /// <summary>
    /// The folder the destination stands for, or <c>null</c> when it merely names a place rather than
    /// a folder.
    /// </summary>
    public virtual FileObject? Folder => null;
}

/// <summary>
/// The home place above the file systems; it stands for no folder.
/// </summary>
public sealed record HomeDestination : Destination;

/// <summary>
/// An ordinary location in a file system.
/// </summary>
public sealed record LocationDestination(FileObject Target) : Destination
{
    /// <summary>
    /// Narrows the base property to non-null, since a location always stands for its target folder.
    /// </summary>
    public override FileObject Folder => Target;
}
