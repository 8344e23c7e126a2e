namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief A native list of volumes, as the engine returns it or takes it.
    public class VolumeList : DiskImageObjectBase
    {
        private readonly bool ownsList;

        /// <summary>
        /// ownsList tells whether this object frees the native list when it is collected; lists
        /// that the storage engine keeps (its volume lists) are passed with false.
        /// </summary>
        internal VolumeList(IntPtr list, bool ownsList)
        {
            diskImageObject = list;
            this.ownsList = ownsList;
        }

        ~VolumeList()
        {
            if (ownsList) DiskImageEAL.TryFreeList(diskImageObject);
        }
    }
}
