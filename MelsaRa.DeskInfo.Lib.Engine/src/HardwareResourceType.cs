/*
 * Resource kinds numbered 0 to 3, with Irq at 0 as the default value.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum HardwareResourceType
    {
        Irq = 0,
        Dma = 1,
        Io = 2,
        Memory = 3,
    }
}
