/*
 * Error-control levels numbered 0 to 4, where Unknown sits last at 4, not 0.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum SystemServiceErrorControl
    {
        Ignore,
        Normal,
        Severe,
        Critical,
        Unknown,
    }
}
