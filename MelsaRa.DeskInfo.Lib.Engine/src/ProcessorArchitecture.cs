/*
 * Processor architectures as fixed codes 0 to 4, with Unknown as the zero default.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum ProcessorArchitecture
    {
        Unknown = 0,
        X86 = 1,
        X64 = 2,
        Itanium = 3,
        Arm = 4
    }
}
