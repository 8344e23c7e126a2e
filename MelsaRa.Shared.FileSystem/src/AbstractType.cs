/*
 * Names the source kind behind an object, numbered from zero by declaration order.
 */
namespace MelsaRa.Shared.FileSystem;

public enum AbstractType : int
{
    Native,
    Virtual,
    ImageContainer,
    ImageDrive,
    BackupContainer,
    BackupDrive,
    Archive,
    Remote
}
