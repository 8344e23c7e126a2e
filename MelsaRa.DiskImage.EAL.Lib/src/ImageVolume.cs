/*
 * Represents one volume of an image, backed either by a native handle passed to Volume or by a
 * VhdVolumeData snapshot. Each override uses the base class or native calls for native volumes and
 * reads the snapshot for virtual disk volumes. Mounting is not supported for virtual disk volumes,
 * and they report no drive letter.
 */
using System;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class ImageVolume : Volume
    {
        private readonly bool _isVhd;
        private readonly ImageDriveVolumeList.VhdVolumeData? _vhdVolData;

        internal ImageVolume(IntPtr imageVolume) : base(imageVolume)
        {
        }

        /// <summary>
        /// The base receives a zero handle, so every override must answer from _vhdVolData rather
        /// than calling the base.
        /// </summary>
        internal ImageVolume(ImageDriveVolumeList.VhdVolumeData volData) : base(IntPtr.Zero)
        {
            _isVhd = true;
            _vhdVolData = volData;
        }

        public bool IsVhd => _isVhd;

        public string VhdIdentity => _vhdVolData?.Identity ?? string.Empty;
        public long VhdLength => _vhdVolData?.Length ?? 0L;
        /// <summary>
        /// -1 when no volume data is present; GetID returns this value for virtual disk volumes.
        /// </summary>
        public int VhdVolumeIndex => _vhdVolData?.Index ?? -1;

        public bool IsCompleteImageVolume()
        {
            if (_isVhd) return true;
            return DiskImageEAL.IsCompleteImageVolume(diskImageObject);
        }

        /// <summary>
        /// Native offsets come straight from the native call rather than from Volume.GetOffset.
        /// </summary>
        public override ulong GetOffset()
        {
            if (_isVhd) return (ulong)(_vhdVolData?.Offset ?? 0L);
            return DiskImageEAL.GetImageVolumeOffset(diskImageObject);
        }

        public override string GetLabel()
        {
            if (!_isVhd) return base.GetLabel();
            return _vhdVolData?.Label ?? string.Empty;
        }

        public override UInt64 GetFreeSpace()
        {
            if (!_isVhd) return base.GetFreeSpace();
            return (ulong)(_vhdVolData?.FreeSpace ?? 0L);
        }

        public override UInt64 GetSize()
        {
            if (!_isVhd) return base.GetSize();
            return (ulong)(_vhdVolData?.Length ?? 0L);
        }

        public override int GetID()
        {
            if (!_isVhd) return base.GetID();
            return VhdVolumeIndex;
        }

        public override string GetName()
        {
            if (!_isVhd) return base.GetName();
            return _vhdVolData?.Name ?? string.Empty;
        }

        public override DiskImageEAL.FileSystemType GetFilesystem()
        {
            if (!_isVhd) return base.GetFilesystem();
            return _vhdVolData?.FileSystem ?? DiskImageEAL.FileSystemType.Unknown;
        }

        public override bool IsSystemVolume()
        {
            if (!_isVhd) return base.IsSystemVolume();
            return _vhdVolData?.IsSystemVolume ?? false;
        }

        public override bool IsActiveOSVolume()
        {
            if (!_isVhd) return base.IsActiveOSVolume();
            return _vhdVolData?.IsOsVolume ?? false;
        }

        /// <summary>
        /// Throws for virtual disk volumes. For native volumes, returns null when the native mount
        /// call yields a zero handle, and otherwise wraps the mounted handle in a plain Volume.
        /// </summary>
        public Volume? MountFromImage(string filename, string password, string driveLetter)
        {
            if (_isVhd) throw new InvalidOperationException("MountFromImage is not supported for VHD/VHDX images.");
            var ptr = DiskImageEAL.MountImage(DiskImageEAL.imageInterface, filename, password, IntPtr.Zero, diskImageObject, driveLetter);
            if (ptr == IntPtr.Zero) return null;
            return new Volume(ptr);
        }

        /// <summary>
        /// Virtual disk volumes report '\0', meaning no drive letter.
        /// </summary>
        public char GetDriveLetter()
        {
            if (_isVhd) return '\0';
            return DiskImageEAL.GetImageVolumeDriveLetter(diskImageObject);
        }
    }
}
