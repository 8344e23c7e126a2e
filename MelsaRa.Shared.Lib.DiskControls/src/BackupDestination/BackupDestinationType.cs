/*
 * Kinds of storage a destination can point at: local, share, WebDAV, S3-compatible.
 */
namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

public enum BackupDestinationType
{
    LocalFolder,
    NetworkShare,
    WebDav,
    S3Compatible
}
