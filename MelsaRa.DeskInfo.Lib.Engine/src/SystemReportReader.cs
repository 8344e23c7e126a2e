/*
 * Void callback taking a report context, a section builder and a cancellation token.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    internal delegate void SystemReportReader(
        SystemReportContext context,
        SystemReportSectionBuilder builder,
        CancellationToken cancellationToken);
}
