/*
 * How the drive holding a destination is attached: fixed, removable or network.
 */
namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

public enum DestinationDriveKind
{
    Fixed,
    Removable,
    Network
}
