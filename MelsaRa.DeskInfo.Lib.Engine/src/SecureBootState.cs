/*
 * Secure boot states where Unsupported is 0, so a default value reads as unsupported.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum SecureBootState
    {
        Unsupported = 0,
        Off = 1,
        On = 2,
    }
}
