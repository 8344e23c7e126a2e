/*
 * Status codes 0 to 2, where NotEnabled at 0 is the default value.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum VbsStatus
    {
        NotEnabled = 0,
        EnabledNotRunning = 1,
        Running = 2,
    }
}
