/*
 * Single-member enum whose None, at value 0, is its only and default value.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum SystemReportEmptyList
    {
        None,
    }
}
