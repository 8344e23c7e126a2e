/*
 * Three states a backup destination can report: available, unavailable, not configured.
 */
namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

public enum BackupDestinationStatus
{
    Available,
    NotAvailable,
    NotConfigured
}
