/*
 * Processor word width, where Unknown at 0 is the default, then Bit32 is 1 and Bit64 is 2.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum ProcessorBitness
    {
        Unknown = 0,
        Bit32,
        Bit64
    }
}
