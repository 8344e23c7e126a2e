using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.ViewModels
{
    /// <summary>
    /// Where a found duplicate lives.
    /// </summary>
    [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "S1P enum parity")]
    public enum DuplicatePlaceKind
    {
        /// <summary>
        /// The comments give where each copy lives; Folder is a plain folder on a mapped drive, not
        /// a whole drive.
        /// </summary>
        Drive,      // a local drive
        Network,    // a network drive
        Cloud,      // a cloud drive
        Folder,     // a plain folder on a mapped drive
        Remote,     // a remote drive
    }
}
