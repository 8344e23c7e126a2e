/*
 * Two cost tiers, where Cheap is 0 and the default and Expensive is 1.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum SystemReportCost
    {
        Cheap,
        Expensive
    }
}
