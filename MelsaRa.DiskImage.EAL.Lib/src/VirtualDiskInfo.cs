using DiscUtils;
using DiscUtils.Vhd;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// Provides read-only metadata about a virtual disk image (geometry, capacity, format, parent paths).
    /// </summary>
    public sealed class VirtualDiskInfo : IDisposable
    {
        private readonly VirtualDiskHandler _handler;
        private readonly bool _ownsHandler;
        private bool _disposed;

        /// <summary>
        /// Creates a new VirtualDiskInfo instance for the specified disk image path.
        /// Opens the disk read-only with a handler owned by this instance.
        /// </summary>
        /// <param name="path">Path to the .vhd or .vhdx disk image file.</param>
        /// <exception cref="VirtualDiskException">Thrown if the disk image cannot be opened.</exception>
        public VirtualDiskInfo(string path)
        {
            _handler = new VirtualDiskHandler();
            _ownsHandler = true;
            // If Open throws, the new handler holds no disk, so nothing is left to release.
            _handler.Open(path, FileAccess.Read);
        }

        /// <summary>
        /// Creates a new VirtualDiskInfo instance using an existing VirtualDiskHandler.
        /// Note: The handler must already have an open disk; this constructor does not open the disk.
        /// </summary>
        /// <param name="handler">An already-opened VirtualDiskHandler.</param>
        /// <exception cref="ArgumentNullException">Thrown if the handler is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown if the handler does not have an open disk.</exception>
        public VirtualDiskInfo(VirtualDiskHandler handler)
        {
            // A borrowed handler is never disposed here; its owner decides when the disk closes.
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            _ownsHandler = false;

            // Only checked at construction: if the owner later closes the handler, the Disk!
            // accesses below throw NullReferenceException, and Capacity and Geometry have no
            // fallback for that.
            if (!_handler.IsOpen)
                throw new InvalidOperationException("The handler must have an open disk image.");
        }

        /// <summary>Gets the capacity of the disk image in bytes.</summary>
        /// <exception cref="ObjectDisposedException">Thrown if this instance has been disposed.</exception>
        public long Capacity
        {
            get
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _handler.Disk!.Capacity;
            }
        }

        /// <summary>Gets the disk geometry (cylinders, heads, sectors per track).</summary>
        /// <exception cref="ObjectDisposedException">Thrown if this instance has been disposed.</exception>
        public Geometry? Geometry
        {
            get
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _handler.Disk!.Geometry;
            }
        }

        /// <summary>Gets the disk image format (VHD or VHDX).</summary>
        /// <exception cref="ObjectDisposedException">Thrown if this instance has been disposed.</exception>
        public DiskImageEAL.ImageFormat Format
        {
            get
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _handler.DiskFormat;
            }
        }

        /// <summary>Gets the file path of the disk image.</summary>
        /// <exception cref="ObjectDisposedException">Thrown if this instance has been disposed.</exception>
        public string FilePath
        {
            get
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _handler.FilePath;
            }
        }

        /// <summary>Gets whether this is a differencing disk (has a parent).</summary>
        /// <exception cref="ObjectDisposedException">Thrown if this instance has been disposed.</exception>
        public bool IsDifferencing
        {
            get
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                try
                {
                    var layers = _handler.Disk!.Layers;
                    return layers != null && layers.Count() > 1;
                }
                catch
                {
                    // On error the disk is reported as non-differencing rather than throwing.
                    return false;
                }
            }
        }

        /// <summary>Gets the sector size of the disk image in bytes.</summary>
        /// <exception cref="ObjectDisposedException">Thrown if this instance has been disposed.</exception>
        public int SectorSize
        {
            get
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _handler.GetSectorSize();
            }
        }

        /// <summary>Gets the type of virtual disk.</summary>
        /// <exception cref="ObjectDisposedException">Thrown if this instance has been disposed.</exception>
        public VirtualDiskType DiskType
        {
            get
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _handler.GetDiskType();
            }
        }

        /// <summary>
        /// Gets the number of layers in this disk image.
        /// Non-differencing disks have 1 layer; differencing disks have 2+.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if this instance has been disposed.</exception>
        public int LayerCount
        {
            get
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                try
                {
                    // Any failure reading layers is reported as a single layer, matching a
                    // non-differencing disk.
                    return _handler.Disk!.Layers.Count();
                }
                catch
                {
                    return 1;
                }
            }
        }

        /// <summary>
        /// Gets the parent file paths for differencing disks.
        /// Returns an empty list for non-differencing disks.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if this instance has been disposed.</exception>
        public IReadOnlyList<string> GetParentPaths()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            var paths = new List<string>();

            try
            {
                var layers = _handler.Disk!.Layers;
                if (layers == null)
                    return paths;

                foreach (VirtualDiskLayer layer in layers)
                {
                    try
                    {
                        // Parent locations may list several candidate paths for one parent, so the
                        // result can hold more entries than LayerCount minus one; null or empty
                        // entries are dropped.
                        foreach (string? path in layer.GetParentLocations())
                        {
                            if (!string.IsNullOrEmpty(path))
                                paths.Add(path);
                        }
                    }
                    catch
                    {
                        // Skip layers we can't read parent locations from
                    }
                }
            }
            catch
            {
                // Return empty list on error
            }

            return paths;
        }

        /// <summary>
        /// Gets information about all volumes (partitions) in the disk image.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if this instance has been disposed.</exception>
        public IReadOnlyList<VirtualDiskVolumeInfo> GetVolumes()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            var volumes = new List<VirtualDiskVolumeInfo>();

            // Unlike the metadata properties, this throws InvalidOperationException if the handler
            // has no disk open.
            VolumeManager mgr = _handler.GetVolumeManager();
            LogicalVolumeInfo[] logicalVolumes = mgr.GetLogicalVolumes();

            foreach (LogicalVolumeInfo vol in logicalVolumes)
            {
                var info = new VirtualDiskVolumeInfo
                {
                    Identity = vol.Identity,
                    Length = vol.Length,
                    PhysicalStartSector = vol.PhysicalStartSector
                };

                // Try to detect file system
                try
                {
                    // Only the first detected file system is kept; with no match or on error
                    // FileSystemType stays empty.
                    var fileSystems = DiscUtils.FileSystemManager.DetectFileSystems(vol);
                    if (fileSystems.Count > 0)
                    {
                        info.FileSystemType = fileSystems[0].Name;
                    }
                }
                catch
                {
                    // Can't detect file system, leave empty
                }

                volumes.Add(info);
            }

            return volumes;
        }

        /// <summary>Releases all resources used by this instance.</summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                // A handler passed in by the caller is left open.
                if (_ownsHandler)
                    _handler.Dispose();

                _disposed = true;
            }
        }
    }

    /// <summary>
    /// Information about a volume (partition) within a disk image.
    /// </summary>
    public class VirtualDiskVolumeInfo
    {
        /// <summary>Gets or sets the identity/GUID of the volume.</summary>
        public string Identity { get; set; } = string.Empty;

        /// <summary>Gets or sets the length of the volume in bytes.</summary>
        public long Length { get; set; }

        /// <summary>Gets or sets the physical start sector of the volume.</summary>
        public long PhysicalStartSector { get; set; }

        /// <summary>Gets or sets the detected file system type name.</summary>
        public string FileSystemType { get; set; } = string.Empty;
    }
}
