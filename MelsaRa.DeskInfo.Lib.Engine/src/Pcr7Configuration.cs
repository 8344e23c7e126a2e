/*
 * PCR7 binding states as fixed numbers 0 to 4, with ElevationRequired as the default.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum Pcr7Configuration
    {
        ElevationRequired = 0,
        NotSupported = 1,
        BindingNotPossible = 2,
        BindingPossible = 3,
        Bound = 4
    }
}
