/*
 * Firmware kinds where Uefi takes 2 implicitly, following Bios at 1.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum FirmwareType
    {
        Unknown = 0,
        Bios = 1,
        Uefi,
    }
}
