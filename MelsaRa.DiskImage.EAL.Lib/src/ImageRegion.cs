/*
 * Represents one image region, backed either by a native handle passed to Region or by a
 * VhdRegionData snapshot. Each override defers to the base class for native regions and reads the
 * stored snapshot for virtual disk regions.
 */
using System;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class ImageRegion : Region
    {
        private readonly bool _isVhd;
        private readonly ImageDriveRegionList.VhdRegionData? _vhdRegionData;

        internal ImageRegion(IntPtr imageRegion) : base(imageRegion)
        {
        }

        /// <summary>
        /// The base receives a zero handle, so every override below answers from _vhdRegionData
        /// instead of calling the base.
        /// </summary>
        internal ImageRegion(ImageDriveRegionList.VhdRegionData regionData) : base(IntPtr.Zero)
        {
            _isVhd = true;
            _vhdRegionData = regionData;
        }

        public bool IsVhd => _isVhd;

        /// <summary>
        /// When no region data is present, these fall back to not sparse, size and offset 0, and
        /// UnknownRegionFlag.
        /// </summary>
        public bool IsSparse => _vhdRegionData?.IsSparse ?? false;
        public ulong VhdSize => (ulong)(_vhdRegionData?.Size ?? 0L);
        public ulong VhdOffset => (ulong)(_vhdRegionData?.Offset ?? 0L);
        public RegionFlags VhdFlags => _vhdRegionData?.Flags ?? RegionFlags.UnknownRegionFlag;

        public bool IsCompleteImageRegion()
        {
            // A virtual disk region always counts as complete.
            if (_isVhd) return true;
            return DiskImageEAL.IsCompleteImageRegion(diskImageObject);
        }

        public override ulong GetSize()
        {
            if (!_isVhd) return base.GetSize();
            return VhdSize;
        }

        public override bool IsEmptyRegion()
        {
            if (!_isVhd) return base.IsEmptyRegion();
            return _vhdRegionData?.IsEmpty ?? true;
        }

        public override ulong GetOffset()
        {
            if (!_isVhd) return base.GetOffset();
            return VhdOffset;
        }

        public override RegionFlags GetRegionFlags()
        {
            if (!_isVhd) return base.GetRegionFlags();
            return VhdFlags;
        }
    }
}
