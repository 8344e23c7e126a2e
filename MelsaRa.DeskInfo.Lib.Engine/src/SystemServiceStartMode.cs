/*
 * Start modes numbered 0 to 4 by position, so the default value is Boot.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum SystemServiceStartMode
    {
        Boot,
        System,
        Auto,
        Manual,
        Disabled,
    }
}
