namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief A native list of drives, as the engine returns it or takes it.
    public class DriveList : DiskImageObjectBase
    {
        internal DriveList(IntPtr list)
        {
            diskImageObject = list;
        }

        public Drive Get(uint index)
        { return new Drive(NativeMethods.GetItemFromList(diskImageObject, index)); }

        public uint GetCount()
        { return NativeMethods.GetListCount(diskImageObject); }
    }
}
