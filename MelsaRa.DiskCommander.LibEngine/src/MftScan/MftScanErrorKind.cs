/*
 * Classifies a scan failure; Unknown is value zero, the default.
 */
namespace MelsaRa.DiskCommander.LibEngine.MftScan;

public enum MftScanErrorKind
{
    Unknown,
    AccessDenied,
    NotNtfs,
    VolumeNotFound,
    MftReadFailed,
    TooManyRecords
}
