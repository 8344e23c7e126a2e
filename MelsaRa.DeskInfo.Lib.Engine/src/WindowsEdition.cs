/*
 * Edition bit flags that combine with the | operator, where Unknown means no bits are set.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    // Properties copied from http://go.microsoft.com/fwlink/?linkid=850261.
    [Flags]
    public enum WindowsEdition
    {
        Unknown = 0x00,
        Home = 0x01,
        Pro = 0x02,
        Enterprise = 0x04,
        Education = 0x08,
        IoT = 0x10,
        Server = 0x20,
        /// <summary>
        /// 0x3f sets all six edition bits, 0x01 through 0x20.
        /// </summary>
        All = 0x3f
    }
}
