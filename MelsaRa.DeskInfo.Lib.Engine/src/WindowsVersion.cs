/*
 * Orders Windows releases by numeric value, with implicit numbering counting up from Undefined at
 * 0, so each member listed later gets a larger number. Inserting a member in the middle shifts
 * every implicit value after it, up to the next explicit one.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum WindowsVersion
    {
        Undefined = 0,
        Win2000,
        WinXP,
        WinVista,
        Win7,
        Win8,
        Win81,
        Win10_1507_Threshold1_InsiderPreview,
        Win10_1507_Threshold1,
        Win10_1511_Threshold2_InsiderPreview,
        Win10_1511_Threshold2,
        Win10_1607_Redstone1_InsiderPreview,
        Win10_1607_Redstone1,
        Win10_1703_Redstone2_InsiderPreview,
        Win10_1703_Redstone2,
        Win10_1709_Redstone3_InsiderPreview,
        Win10_1709_Redstone3,
        Win10_1803_Redstone4_InsiderPreview,
        Win10_1803_Redstone4,
        Win10_1809_Redstone5_InsiderPreview,
        Win10_1809_Redstone5,
        Win10_1809_19H1_InsiderPreview,
        Win10_1903_19H1,
        Win10_1903_19H2_InsiderPreview,
        Win10_1909_19H2,
        Win10_1909_20H1_InsiderPreview,
        Win10_2004_20H1,
        /// <summary>
        /// The explicit 28 leaves 27 without a member, because the implicit count before it stops
        /// at 26 with Win10_2004_20H1.
        /// </summary>
        Win10_2009_20H2 = 28,
        Win10_2105_21H1,
        Win10_2111_21H2,
        Win10_22H1_InsiderPreview,
        Win10_22H2,
        /// <summary>
        /// 0x64 is 100, so the Windows 11 members run from 100 to 105 and compare greater than
        /// every Windows 10 member.
        /// </summary>
        Win11_21H2 = 0x64,
        Win11_21H2_21999,
        Win11_21H2_22000,
        Win11_22H2,
        Win11_23H2,
        Win11_24H2
    }
}
