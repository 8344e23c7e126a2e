namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief A native list of drives, as the engine returns it or takes it.
    public class DriveList : DiskImageObjectBase
    {
        internal DriveList(IntPtr list)
        {
            diskImageObject = list;
        }
    }
}
