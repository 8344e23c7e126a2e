/*
 * Internal query result codes where Ok is 0, so a default result reads as success.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    internal enum WmiQueryResult
    {
        Ok,
        NotAvailable,
        AccessDenied,
        Failed,
    }
}
