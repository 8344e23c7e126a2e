/*
 * Names memory types by fixed numeric codes, so a numeric value can be cast straight to a member.
 * Codes with no member, such as 1 or 37, cast to unnamed values, and Enum.IsDefined returns false
 * for them.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum MemoryType
    {
        // (0) Reserved ID. It is invalid, LibreHardwareMonitor returns 2.
        Unknown = 2,
        Dram = 3,
        Edram = 4,
        Vram = 5,
        Sram = 6,
        Ram = 7,
        Rom = 8,
        Flash = 9,
        Eeprom = 10,
        Feprom = 11,
        Eprom = 12,
        Cdram = 13,
        Sdram3D = 14,
        Sdram = 15,
        Sgram = 16,
        Rdram = 17,
        Ddr = 18,
        Ddr2 = 19,
        Ddr2FbDimm = 20,
        // (21-23) Reserved ID. They are invalid, LibreHardwareMonitor returns 24.
        Ddr3 = 24,
        Fbd2 = 25,
        Ddr4 = 26,
        Lpddr = 27,
        Lpddr2 = 28,
        Lpddr3 = 29,
        Lpddr4 = 30,
        LogicalNonVolatile = 31,
        Hbm = 32,
        Hbm2 = 33,
        Ddr5 = 34,
        Lpddr5 = 35,
        Hbm3 = 36,
    }
}
