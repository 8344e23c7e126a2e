namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// What a Start page home-folder row is: a special (known) folder, a user pin, or a recent folder.
/// </summary>
public enum HomeFolderKind
{
    /// <summary>
    /// Start page row kinds: known folders, user pins and recent folders.
    /// </summary>
    Special,
    Pinned,
    Recent,
}
