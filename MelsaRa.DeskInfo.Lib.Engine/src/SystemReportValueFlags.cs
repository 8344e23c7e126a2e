/*
 * Combinable bit flags where Sensitive is 1, Warning is 2, and both together are 3.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    [Flags]
    public enum SystemReportValueFlags
    {
        None = 0,
        Sensitive = 1 << 0,
        Warning = 1 << 1
    }
}
