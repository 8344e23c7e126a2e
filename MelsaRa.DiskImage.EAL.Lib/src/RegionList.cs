namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief A native list of regions, as the engine returns it or takes it.
    public class RegionList : DiskImageObjectBase
    {
        internal RegionList(IntPtr list)
        {
            diskImageObject = list;
        }
    }
}
