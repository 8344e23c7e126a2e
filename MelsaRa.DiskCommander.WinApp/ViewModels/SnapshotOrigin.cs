namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// The two ways a compared picture can come to be: drawn now from the live drive, or read back from a file.
/// </summary>
public enum SnapshotOrigin
{
    /// <summary>
    /// Live is captured from the connected drive now; File is read from a saved file.
    /// </summary>
    Live,   // drawn just now from the live drive
    File,   // read back from a library file or a loose file
}
