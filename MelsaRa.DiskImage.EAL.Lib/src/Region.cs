namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief One region (partition, volume or unallocated space) of a drive, held by its native handle.
    public class Region : DiskImageObjectBase
    {
        [Flags]
        public enum RegionFlags : uint
        {
            UnknownRegionFlag = 0,
            GPTRegion = 1,
            MBRRegion = 2,
            PartitionRegion = 4,
            VolumeRegion = 8,
            UnallocatedRegion = 16,
            InseparablyRegion = 32
        }

        internal Region(IntPtr region)
        {
            diskImageObject = region;
        }

        public virtual ulong GetSize()
        { return NativeMethods.GetRegionSize(diskImageObject); }

        public virtual bool IsEmptyRegion()
        { return NativeMethods.IsEmptyRegion(diskImageObject); }

        public virtual ulong GetOffset()
        { return NativeMethods.GetRegionOffset(diskImageObject); }

        public virtual RegionFlags GetRegionFlags()
        { return (RegionFlags)NativeMethods.GetRegionFlags(diskImageObject); }
    }
}
