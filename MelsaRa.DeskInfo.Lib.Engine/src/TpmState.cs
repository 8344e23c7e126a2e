/*
 * Presence state where NotPresent is 0, so a default value reads as absent.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum TpmState
    {
        NotPresent = 0,
        Present = 1,
    }
}
