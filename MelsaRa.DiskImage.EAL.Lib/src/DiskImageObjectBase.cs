/*
 * Base holding the native engine handle that each derived wrapper passes to calls.
 */
namespace MelsaRa.DiskImage.EAL.Lib
{
    public class DiskImageObjectBase
    {
        internal IntPtr diskImageObject = IntPtr.Zero;
    }
}
