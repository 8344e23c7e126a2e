/*
 * Layout choices for the backup source view: tiles or a details list.
 */
namespace MelsaRa.Shared.Lib.DiskControls.FileBackup;

public enum BackupSourceViewMode
{
    Tiles,
    Details
}
