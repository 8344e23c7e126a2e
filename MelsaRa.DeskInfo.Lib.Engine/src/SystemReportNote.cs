/*
 * Note kinds numbered by position from 0, so reordering members changes their numeric values.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum SystemReportNote
    {
        RequiresAdministrator,
        NotAvailable,
        HypervisorDetected,
        Truncated,
        ReadFailed,
        Cancelled
    }
}
