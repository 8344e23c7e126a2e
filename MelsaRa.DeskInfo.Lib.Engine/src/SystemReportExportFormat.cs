/*
 * Export formats numbered 0 to 5 in listed order, with Text as the default.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum SystemReportExportFormat
    {
        Text,
        Html,
        Csv,
        Json,
        Xml,
        Nfo
    }
}
