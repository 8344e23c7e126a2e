/*
 * Service kinds numbered 0 to 6 by position, without Flags, so they are not meant to combine.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum SystemServiceType
    {
        KernelDriver,
        FileSystemDriver,
        Adapter,
        RecognizerDriver,
        OwnProcess,
        ShareProcess,
        InteractiveProcess,
    }
}
