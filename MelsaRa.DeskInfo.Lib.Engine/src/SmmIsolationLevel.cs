/*
 * Isolation levels in steps of ten, where only 0, 10, 20 and 30 have names.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum SmmIsolationLevel
    {
        NotSupported = 0,
        FirmwareProtectionVersion1 = 10,
        FirmwareProtectionVersion2 = 20,
        FirmwareProtectionVersion3 = 30,
    }
}
