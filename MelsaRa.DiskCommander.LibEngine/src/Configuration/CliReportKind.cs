/*
 * Enumerates three report kinds: by files, by folders or by types.
 */
namespace MelsaRa.DiskCommander.LibEngine.Configuration;

public enum CliReportKind
{
    Files,
    Folders,
    Types
}
