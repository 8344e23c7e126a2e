/*
 * Two-state value where Off is 0, the default for an unset field.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum SwitchState
    {
        Off = 0,
        On = 1,
    }
}
