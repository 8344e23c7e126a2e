/*
 * Grades how fit a destination is, from recommended external disk to network folder.
 */
namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

public enum BackupDestinationSuitability
{
    None,
    RecommendedExternal,
    SameDiskAsWindows,
    SameDiskAsSource,
    NetworkFolder
}
