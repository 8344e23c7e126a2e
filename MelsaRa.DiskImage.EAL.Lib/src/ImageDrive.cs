/*
 * Provides image drives and their drive, region and volume lists, each backed either by a native
 * disk-image handle or, for VHD/VHDX files, by data read through VirtualDiskHandler and DiscUtils.
 * Each class picks its path once at construction with an _isVhd flag. After that, Get and GetCount
 * go either to native list calls or to in-memory lists built from the virtual disk file. For a
 * virtual disk, ImageDriveList yields a single synthetic ImageDrive. That drive passes its file
 * path to ImageDriveRegionList and ImageDriveVolumeList, which open the file read-only and fill
 * their lists once. Failures on the virtual-disk path are caught, leaving empty or partial lists
 * or fallback values.
 */
using DiscUtils;
using static MelsaRa.DiskImage.EAL.Lib.DiskImageEAL;
using static MelsaRa.DiskImage.EAL.Lib.NativeMethods;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class ImageDrive : Drive
    {
        /// <summary>
        /// Set only by the VHD constructor, where the base gets a zero native handle; members below
        /// check it to take the file-based path instead of native calls.
        /// </summary>
        private readonly bool _isVhd;
        private readonly int _driveIndex;
        /// <summary>
        /// Internal so the region and volume lists can reopen the virtual disk themselves; stays
        /// empty for native drives.
        /// </summary>
        internal readonly string _imagePath = string.Empty;

        /// <summary>
        /// Wraps a native drive handle taken from a native drive list; _isVhd stays false.
        /// </summary>
        internal ImageDrive(nint imageDrive) : base(imageDrive) { }

        // VHD/VHDX path – synthetic drive backed by a file
        internal ImageDrive(ImageInformation imageInfo, int driveIndex) : base(IntPtr.Zero)
        {
            _isVhd = true;
            _imagePath = imageInfo.Filename;
            _driveIndex = driveIndex;
        }

        public bool IsVhd => _isVhd;

        /// <summary>
        /// Opens the file again on every read, so each access costs a file open; returns 0 for
        /// native drives and when the file cannot be opened.
        /// </summary>
        public long VhdCapacity
        {
            get
            {
                if (!_isVhd) return 0;
                try
                {
                    using var disk = new VirtualDiskInfo(_imagePath);
                    return disk.Capacity;
                }
                catch { return 0; }
            }
        }

        public Geometry? VhdGeometry
        {
            get
            {
                if (!_isVhd) return null;
                try
                {
                    using var disk = new VirtualDiskInfo(_imagePath);
                    return disk.Geometry;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Unlike the other Vhd properties, a read failure falls back to 512 instead of 0, while
        /// native drives still get 0.
        /// </summary>
        public int VhdSectorSize
        {
            get
            {
                if (!_isVhd) return 0;
                try
                {
                    using var disk = new VirtualDiskInfo(_imagePath);
                    return disk.SectorSize;
                }
                catch { return 512; }
            }
        }

        /// <summary>
        /// Opens the file through VirtualDiskHandler rather than VirtualDiskInfo; gives Unknown
        /// both for native drives and on any failure.
        /// </summary>
        public VirtualDiskType VhdDiskType
        {
            get
            {
                if (!_isVhd) return VirtualDiskType.Unknown;
                try
                {
                    using var handler = new VirtualDiskHandler();
                    handler.Open(_imagePath, FileAccess.Read);
                    return handler.GetDiskType();
                }
                catch { return VirtualDiskType.Unknown; }
            }
        }

        /// <summary>
        /// Native-only: a virtual disk holds a zero base handle, so the call is refused with
        /// InvalidOperationException.
        /// </summary>
        public bool CompareWithDrive(Drive drive)
        {
            if (_isVhd) throw new InvalidOperationException("CompareWithDrive is not supported for VHD/VHDX images.");
            return CompareImageDriveWithDrive(diskImageObject, drive.diskImageObject);
        }

        public override string GetModel()
        {
            if (!_isVhd) return base.GetModel();
            // The label comes from the detected file format, so every format other than VHDXImage
            // is reported as a VHD virtual disk.
            return VirtualDiskHandler.DetectFormat(_imagePath) == ImageFormat.VHDXImage ? "VHDX Virtual Disk" : "VHD Virtual Disk";
        }

        public override ulong GetSize()
        {
            if (!_isVhd) return base.GetSize();
            // VhdCapacity is 0 when the file cannot be read, so the reported size is then 0 as
            // well.
            return (ulong)VhdCapacity;
        }

        public ImageDriveVolumeList GetVolumeList()
        {
            // Virtual disks use the internal constructor that takes the path directly, so no
            // native list handle is requested.
            if (_isVhd) return new ImageDriveVolumeList(this, this._imagePath);
            return new ImageDriveVolumeList(this);
        }

        public ImageDriveRegionList GetRegionList()
        {
            if (_isVhd) return new ImageDriveRegionList(this, this._imagePath);
            return new ImageDriveRegionList(this);
        }

        /// <summary>
        /// Virtual disks always count as complete. A native drive is complete only if every region
        /// reports complete, so the first incomplete region returns false, and a drive with no
        /// regions returns true.
        /// </summary>
        public bool IsCompleteImageDrive()
        {
            if (_isVhd)
            {
                return true;
            }
            else
            {
                ImageDriveRegionList regionList = new ImageDriveRegionList(this);
                for (UInt32 loopIndex = 0; loopIndex < regionList.GetCount(); loopIndex++)
                {
                    ImageRegion region = regionList.Get(loopIndex);
                    if (!region.IsCompleteImageRegion()) return false;
                }
                return true;
            }
        }

        public Drive? MountFromImage(string filename, string password)
        {
            if (_isVhd) throw new InvalidOperationException("MountFromImage is not supported for VHD/VHDX images.");
            // Mounts the given image file with its password, passing this drive's native handle, a
            // zero handle and an empty string; a zero result yields null instead of a Drive.
            var newDevice = MountImage(imageInterface, filename, password, diskImageObject, IntPtr.Zero, "");
            if (newDevice == IntPtr.Zero) return null;
            return new Drive(newDevice);
        }
    }

    /// <summary>
    /// Lists the drives of an image: the native list for ordinary images, or one synthetic drive
    /// built from the ImageInformation for virtual disks.
    /// </summary>
    public class ImageDriveList : DiskImageObjectBase
    {
        private readonly bool _isVhd;
        public ImageInformation? imageInformation = null;

        /// <summary>
        /// imageInformation is stored on both paths; only the native path requests a native list
        /// handle.
        /// </summary>
        public ImageDriveList(ImageInformation info)
        {
            if (info.IsVirtualDisk)
            {
                imageInformation = info;
                _isVhd = true;
            }
            else
            {
                diskImageObject = GetImageDriveList(info.imageInformation);
                imageInformation = info;
            }
        }

        ~ImageDriveList() { }

        /// <summary>
        /// For virtual disks GetCount is 1, so only index 0 is accepted; that index becomes the
        /// synthetic drive's index.
        /// </summary>
        public ImageDrive Get(UInt32 index)
        {
            if (_isVhd)
            {
                if (index >= GetCount()) throw new ArgumentOutOfRangeException(nameof(index));
                return new ImageDrive(imageInformation!, (int)index);
            }
            return new ImageDrive(GetItemFromList(diskImageObject, index));
        }

        public UInt32 GetCount()
        {
            if (_isVhd) return 1;
            return GetListCount(diskImageObject);
        }
    }

    /// <summary>
    /// Lists the regions of a drive: natively, or for a virtual disk as volume and gap entries
    /// covering the disk from offset 0 to its capacity in ascending order.
    /// </summary>
    public class ImageDriveRegionList : DiskImageObjectBase
    {
        private bool _isVhd;
        public ImageDrive? imageDrive = null;

        /// <summary>
        /// Region record, in bytes from the start of the disk, that ImageRegion wraps on the
        /// virtual-disk path.
        /// </summary>
        internal class VhdRegionData
        {
            public ulong Offset { get; set; }
            public ulong Size { get; set; }
            public bool IsEmpty { get; set; }
            public bool IsSparse { get; set; }
            public Region.RegionFlags Flags { get; set; }
        }

        private readonly List<VhdRegionData> _vhdRegions = new();
        /// <summary>
        /// Gaps shorter than this get InseparablyRegion instead of UnallocatedRegion.
        /// </summary>
        private const ulong MinimumUnallocatedSize = 8ul * 1024 * 1024; // 8 MB

        public ImageDriveRegionList(ImageDrive drive)
        {
            if (drive.IsVhd)
            {
                // Reads the path from the drive itself; no native list handle is created on this
                // path.
                InitFromVHD(drive, drive._imagePath);
            }
            else
            {
                diskImageObject = GetImageDriveRegionList(drive.diskImageObject);
                imageDrive = drive;
            }
        }

        internal ImageDriveRegionList(ImageDrive drive, string imagePath) => InitFromVHD(drive, imagePath);

        /// <summary>
        /// Builds _vhdRegions by converting volume starts from sectors to bytes, sorting them and
        /// adding gap entries between and after them. Any exception is caught, and the entries
        /// added so far stay, which can leave the list empty.
        /// </summary>
        private void InitFromVHD(ImageDrive drive, string imagePath)
        {
            imageDrive = drive;
            _isVhd = true;
            try
            {
                using var handler = new VirtualDiskHandler();
                handler.Open(imagePath, FileAccess.Read);
                ulong totalBytes = (ulong)handler.Disk.Capacity;
                ulong sectorSize = (ulong)handler.GetSectorSize();
                // On a dynamic disk, every entry is marked sparse, gaps and volumes alike.
                bool isDynamic = handler.GetDiskType() == VirtualDiskType.Dynamic;

                // Determine factual partition table type — never guess from sector size
                var partTable = handler.Disk.Partitions;
                // GPT and MBR tables add their table flag to PartitionRegion; every volume entry
                // gets this same flag.
                Region.RegionFlags tableFlag = partTable is DiscUtils.Partitions.GuidPartitionTable
                    ? Region.RegionFlags.PartitionRegion | Region.RegionFlags.GPTRegion
                    : partTable is DiscUtils.Partitions.BiosPartitionTable
                        ? Region.RegionFlags.PartitionRegion | Region.RegionFlags.MBRRegion
                        : Region.RegionFlags.VolumeRegion; // superfloppy or unknown

                // Gather volume segments as (offset, size) pairs and sort by offset
                var segments = new List<(ulong offset, ulong size)>();
                // Example: a volume at physical sector 2048 with 512-byte sectors starts at byte
                // 1,048,576.
                foreach (var vol in handler.GetVolumeManager().GetLogicalVolumes())
                    segments.Add(((ulong)vol.PhysicalStartSector * sectorSize, (ulong)vol.Length));
                // The gap logic relies on ascending offsets; without sorting, a later-listed lower
                // volume would produce no gap and a wrong nextOffset.
                segments.Sort((a, b) => a.offset.CompareTo(b.offset));

                ulong nextOffset = 0;
                foreach (var (offset, size) in segments)
                {
                    // Gap before this volume
                    AddGap(nextOffset, offset, isDynamic);
                    // The volume itself
                    _vhdRegions.Add(new VhdRegionData
                    {
                        Offset = offset,
                        Size = size,
                        IsEmpty = false,
                        IsSparse = isDynamic,
                        Flags = tableFlag
                    });
                    // Max keeps nextOffset from moving backwards when volumes overlap, so AddGap
                    // never sees an inverted span. Example: a volume at 1 MB of 100 MB sets
                    // nextOffset to 101 MB.
                    nextOffset = Math.Max(nextOffset, offset + size);
                }
                // Tail gap
                AddGap(nextOffset, totalBytes, isDynamic);
            }
            catch { }
        }

        /// <summary>
        /// Adds nothing when the span is zero or inverted. Example: a 1 MB gap is below 8 MB and
        /// becomes InseparablyRegion, while a 20 MB tail gap becomes UnallocatedRegion.
        /// </summary>
        private void AddGap(ulong from, ulong to, bool sparse)
        {
            if (to <= from) return;
            _vhdRegions.Add(new VhdRegionData
            {
                Offset = from,
                Size = to - from,
                IsEmpty = true,
                IsSparse = sparse,
                Flags = (to - from) < MinimumUnallocatedSize
                    ? Region.RegionFlags.InseparablyRegion
                    : Region.RegionFlags.UnallocatedRegion
            });
        }

        /// <summary>
        /// On the virtual-disk path, the index is checked against the prebuilt list and the entry
        /// is wrapped directly.
        /// </summary>
        public ImageRegion Get(UInt32 index)
        {
            if (_isVhd)
            {
                if (index >= GetCount()) throw new ArgumentOutOfRangeException(nameof(index));
                return new ImageRegion(_vhdRegions[(int)index]);
            }
            return new ImageRegion(GetItemFromList(diskImageObject, index));
        }

        public UInt32 GetCount()
        {
            if (_isVhd) return (UInt32)_vhdRegions.Count;
            return GetListCount(diskImageObject);
        }
    }

    /// <summary>
    /// Lists the volumes of a drive or of a whole image: natively, or for a virtual disk by probing
    /// each logical volume's file system.
    /// </summary>
    public class ImageDriveVolumeList : DiskImageObjectBase
    {
        private bool _isVhd;
        public ImageDrive? imageDrive = null;
        private string _imagePath = string.Empty;

        /// <summary>
        /// Snapshot of one virtual-disk volume that ImageVolume wraps; Offset is
        /// PhysicalStartSector multiplied by the disk's sector size.
        /// </summary>
        internal class VhdVolumeData
        {
            public int Index { get; set; }
            public string Identity { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Label { get; set; } = string.Empty;
            public long Length { get; set; }
            public long PhysicalStartSector { get; set; }
            public long Offset { get; set; }
            public long FreeSpace { get; set; }
            public FileSystemType FileSystem { get; set; } = FileSystemType.Unknown;
            public bool IsOsVolume { get; set; }
            public bool IsSystemVolume { get; set; }
        }

        private readonly List<VhdVolumeData> _vhdVolumes = new();

        public ImageDriveVolumeList(ImageDrive drive)
        {
            if (drive.IsVhd)
            {
                InitFromVHD(drive, drive._imagePath);
            }
            else
            {
                diskImageObject = GetImageDriveVolumeList(drive.diskImageObject);
                imageDrive = drive;
            }
        }

        internal ImageDriveVolumeList(ImageDrive drive, string imagePath) => InitFromVHD(drive, imagePath);

        /// <summary>
        /// Image-level constructor: no ImageDrive exists here, so imageDrive is null on both paths.
        /// </summary>
        public ImageDriveVolumeList(ImageInformation info)
        {
            if (info.IsVirtualDisk)
            {
                InitFromVHD(null, info.Filename);
            }
            else
            {
                diskImageObject = GetImageVolumeList(info.imageInformation);
                imageDrive = null;
            }
        }

        /// <summary>
        /// Records every logical volume in the order the volume manager returns them. A probe
        /// failure on one volume still keeps it with whatever values were set before the exception.
        /// A failure opening the disk leaves the list empty or partial.
        /// </summary>
        private void InitFromVHD(ImageDrive? drive, string imagePath)
        {
            imageDrive = drive;
            _isVhd = true;
            _imagePath = imagePath;
            try
            {
                using var handler = new VirtualDiskHandler();
                handler.Open(imagePath, FileAccess.Read);
                var vm = handler.GetVolumeManager();
                var volumes = vm.GetLogicalVolumes();
                long sectorSize = handler.GetSectorSize();
                var partitionNames = GetPartitionNames(vm);

                for (int i = 0; i < volumes.Length; i++)
                {
                    var volume = volumes[i];
                    string label = string.Empty;
                    long free = 0;
                    FileSystemType fs = FileSystemType.Unknown;
                    bool isOs = false, isSystem = false;
                    try
                    {
                        // Only the first detected file system supplies the type, label, free space
                        // and role flags.
                        var fsList = DiscUtils.FileSystemManager.DetectFileSystems(volume);
                        if (fsList != null && fsList.Count > 0)
                        {
                            fs = MapFileSystemType(fsList[0].Name);
                            using var dfs = fsList[0].Open(volume);
                            label = dfs.VolumeLabel ?? string.Empty;
                            free = dfs.AvailableSpace;
                            // A \Windows\System32 directory marks an OS volume; bootmgr, \Boot or
                            // \EFI\Microsoft\Boot marks a system volume, so one volume can be
                            // both.
                            isOs = dfs.DirectoryExists(@"\Windows\System32");
                            isSystem = dfs.FileExists(@"\bootmgr") || dfs.DirectoryExists(@"\Boot") ||
                                      dfs.DirectoryExists(@"\EFI\Microsoft\Boot");
                        }
                        else
                        {
                            // RAW means nothing was detected, while an exception thrown before
                            // mapping leaves Unknown.
                            fs = FileSystemType.RAW;
                        }
                    }
                    catch { }

                    // Name is the GPT partition name whose start sector matches this volume,
                    // otherwise empty.
                    _vhdVolumes.Add(new VhdVolumeData
                    {
                        Index = i,
                        Identity = volume.Identity,
                        Name = partitionNames.TryGetValue(volume.PhysicalStartSector, out string? pname) ? pname : string.Empty,
                        Length = volume.Length,
                        PhysicalStartSector = volume.PhysicalStartSector,
                        Offset = volume.PhysicalStartSector * sectorSize,
                        Label = label,
                        FreeSpace = free,
                        FileSystem = fs,
                        IsOsVolume = isOs,
                        IsSystemVolume = isSystem
                    });
                }
            }
            catch { }
        }

        public ImageVolume Get(UInt32 index)
        {
            if (_isVhd)
            {
                if (index >= GetCount()) throw new ArgumentOutOfRangeException(nameof(index));
                var d = _vhdVolumes[(int)index];
                return new ImageVolume(d);
            }
            return new ImageVolume(GetItemFromList(diskImageObject, index));
        }

        public UInt32 GetCount()
        {
            if (_isVhd) return (UInt32)_vhdVolumes.Count;
            return GetListCount(diskImageObject);
        }

        // ----------------------------------------------------------------
        //  Helpers

        private static Dictionary<long, string> GetPartitionNames(DiscUtils.VolumeManager vm)
        {
            // Maps physical start sector to the trimmed GPT partition name; non-GPT partitions and
            // blank names are skipped, and a failure returns what was collected so far.
            var map = new Dictionary<long, string>();
            try
            {
                foreach (var pv in vm.GetPhysicalVolumes())
                {
                    if (pv.Partition is DiscUtils.Partitions.GuidPartitionInfo gpt &&
                        !string.IsNullOrWhiteSpace(gpt.Name))
                    {
                        map[pv.PhysicalStartSector] = gpt.Name.Trim();
                    }
                }
            }
            catch { }
            return map;
        }

        private static FileSystemType MapFileSystemType(string? name)
        {
            // Matching is by substring on the upper-cased name, so the order matters: EXFAT and
            // FAT32 are tested before FAT, and EXT2 before EXT. Example: "exFAT" maps to exFAT,
            // not FAT.
            if (string.IsNullOrWhiteSpace(name)) return FileSystemType.Unknown;
            string upper = name.ToUpperInvariant();
            if (upper.Contains("NTFS")) return FileSystemType.NTFS;
            if (upper.Contains("EXFAT")) return FileSystemType.exFAT;
            if (upper.Contains("FAT32")) return FileSystemType.FAT32;
            if (upper.Contains("FAT")) return FileSystemType.FAT;
            if (upper.Contains("REFS")) return FileSystemType.ReFS;
            if (upper.Contains("CDFS") || upper.Contains("ISO")) return FileSystemType.CDFS;
            if (upper.Contains("UDF")) return FileSystemType.UDF;
            if (upper.Contains("EXT2")) return FileSystemType.EXT2;
            if (upper.Contains("EXT")) return FileSystemType.EXT;
            return FileSystemType.Unknown;
        }
    }
}
