namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief A native list of regions, as the engine returns it or takes it.
    public class RegionList : DiskImageObjectBase
    {
        internal RegionList(IntPtr list)
        {
            diskImageObject = list;
        }

        public Region Get(uint index)
        { return new Region(NativeMethods.GetItemFromList(diskImageObject, index)); }

        public uint GetCount()
        { return NativeMethods.GetListCount(diskImageObject); }
    }
}
