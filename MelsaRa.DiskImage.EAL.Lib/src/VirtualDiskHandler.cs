using DiscUtils;
using DiscUtils.Streams;
using DiscUtils.Vhd;
using DiscUtils.Vhdx;
using DiscUtils.Ntfs;
using DiscUtils.Setup;
using System;
using System.IO;
using System.Linq;

namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// Encapsulates opening and lifecycle of a VHD or VHDX disk image using DiscUtils.
    /// </summary>
    public sealed class VirtualDiskHandler : IDisposable
    {
        private        VirtualDisk? _disk;
        private        bool _disposed;
        public         object SyncRoot { get; } = new();

        /// <summary>The underlying DiscUtils VirtualDisk, or null if not open.</summary>
        public VirtualDisk? Disk => _disk;
        /// <summary>The disk image format, or UndefinedImage if not open.</summary>
        public DiskImageEAL.ImageFormat DiskFormat { get; private set; } = DiskImageEAL.ImageFormat.UndefinedImage;
        /// <summary>The file path of the open disk image, or empty if not open.</summary>
        public string FilePath { get; private set; } = string.Empty;
        /// <summary>Returns true if a disk image is currently open.</summary>
        public bool IsOpen => _disk != null;

        static VirtualDiskHandler()
        {
            // DiscUtils finds disk and file-system factories only in registered assemblies, so
            // without these calls VirtualDisk.OpenDisk and DetectFileSystems would not recognise
            // VHD, VHDX or NTFS. A static constructor runs this once, before any instance use.
            SetupHelper.RegisterAssembly(typeof(DiscUtils.Vhd.Disk).Assembly);
            SetupHelper.RegisterAssembly(typeof(DiscUtils.Vhdx.Disk).Assembly);
            SetupHelper.RegisterAssembly(typeof(NtfsFileSystem).Assembly);
        }

        /// <summary>Opens a disk image at the specified path using read-only access.</summary>
        /// <param name="path">Path to the .vhd or .vhdx disk image file.</param>
        /// <exception cref="ObjectDisposedException">Thrown if this handler has been disposed.</exception>
        /// <exception cref="ArgumentException">Thrown if the path is null/empty or has unsupported extension.</exception>
        /// <exception cref="FileNotFoundException">Thrown if the disk image file does not exist.</exception>
        /// <exception cref="VirtualDiskException">Thrown if the disk image cannot be opened.</exception>
        public void Open(string path)
        {
            Open(path, FileAccess.Read);
        }

        /// <summary>Opens a disk image at the specified path with specified access.</summary>
        /// <param name="path">Path to the .vhd or .vhdx disk image file.</param>
        /// <param name="access">File access mode (Read or ReadWrite).</param>
        /// <exception cref="ObjectDisposedException">Thrown if this handler has been disposed.</exception>
        /// <exception cref="ArgumentException">Thrown if the path is null/empty or has unsupported extension.</exception>
        /// <exception cref="FileNotFoundException">Thrown if the disk image file does not exist.</exception>
        /// <exception cref="VirtualDiskException">Thrown if the disk image cannot be opened.</exception>
        public void Open(string path, FileAccess access)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Disk image path must not be empty.", nameof(path));

            if (!File.Exists(path))
                throw new FileNotFoundException("Disk image file not found.", path);

            DiskImageEAL.ImageFormat format = DetectFormat(path);
            if (format == DiskImageEAL.ImageFormat.UndefinedImage)
                throw new ArgumentException(
                    $"Unsupported disk image extension: {Path.GetExtension(path)}", nameof(path));

            // Any previously open disk is released only after all argument checks pass, so a bad
            // call leaves the current disk open; from here on a failure leaves the handler closed.
            Close();

            try
            {
                // State fields are set only after OpenDisk succeeds, so a failed open leaves the
                // handler closed with UndefinedImage and an empty path.
                _disk      = VirtualDisk.OpenDisk(path, access);
                DiskFormat = format;
                FilePath   = path;
            }
            catch (Exception ex) when (ex is not VirtualDiskException)
            {
                // The footer fallback is tried only for read-only VHD opens; VHDX and writable
                // opens go straight to the wrapped exception, keeping the original failure as the
                // inner exception.
                _disk      = format == DiskImageEAL.ImageFormat.VHDImage && access == FileAccess.Read
                           ? TryOpenWithNormalizedFooter(path)
                           : null;

                if (_disk == null)
                    throw new VirtualDiskException($"Failed to open disk image '{path}'.", ex);

                DiskFormat = format;
                FilePath   = path;
            }
        }

        /// <summary>
        /// Fallback for VHD files whose footer prevents a clean DiscUtils open.
        /// Wraps the file in a VhdFooterNormalizingStream and opens the VHD disk from that stream.
        /// The original image is never modified.
        /// </summary>
        private static VirtualDisk? TryOpenWithNormalizedFooter(string path)
        {
            // Ownership chain: fs passes to the wrapper (true), and the wrapper to the Disk
            // (Ownership.Dispose). Each failure path disposes the outermost object it still holds,
            // so the file handle is released exactly once.
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                VhdFooterNormalizingStream? wrapper = VhdFooterNormalizingStream.TryCreate(fs, true);
                if (wrapper == null)
                {
                    fs.Dispose();
                    return null;
                }

                try
                {
                    // Disposing the returned disk later releases the wrapper and the file.
                    var disk = new DiscUtils.Vhd.Disk(wrapper, Ownership.Dispose);
                    return disk;
                }
                catch
                {
                    // Disposing the wrapper also disposes fs, since the wrapper was created as its
                    // owner.
                    wrapper.Dispose();
                    return null;
                }
            }
            catch
            {
                fs.Dispose();
                return null;
            }
        }

        /// <summary>Creates a fixed-size disk image at the specified path.</summary>
        /// <param name="path">Path where the disk image will be created.</param>
        /// <param name="capacity">Size of the disk in bytes.</param>
        /// <exception cref="ObjectDisposedException">Thrown if this handler has been disposed.</exception>
        /// <exception cref="ArgumentException">Thrown if path is null/empty or has unsupported extension.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if capacity is not positive.</exception>
        /// <exception cref="VirtualDiskException">Thrown if the disk image cannot be created.</exception>
        public void CreateDisk(string path, long capacity)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Disk image path must not be empty.", nameof(path));

            if (capacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be positive.");

            DiskImageEAL.ImageFormat format = DetectFormat(path);
            if (format == DiskImageEAL.ImageFormat.UndefinedImage)
                throw new ArgumentException(
                    $"Unsupported disk image extension: {Path.GetExtension(path)}", nameof(path));

            Close();

            try
            {
                // FileMode.Create truncates an existing file at this path; FileShare.None blocks
                // other openers while the disk stays open. The Disk takes ownership of the stream
                // through Ownership.Dispose.
                FileStream stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

                if (format == DiskImageEAL.ImageFormat.VHDImage)
                    _disk = DiscUtils.Vhd.Disk.InitializeFixed(stream, Ownership.Dispose, capacity);
                else
                    _disk = DiscUtils.Vhdx.Disk.InitializeFixed(stream, Ownership.Dispose, capacity);

                DiskFormat = format;
                FilePath   = path;
            }
            catch (Exception ex) when (ex is not VirtualDiskException)
            {
                throw new VirtualDiskException($"Failed to create disk image '{path}'.", ex);
            }
        }

        /// <summary>Creates a dynamic disk image at the specified path.</summary>
        /// <param name="path">Path where the disk image will be created.</param>
        /// <param name="capacity">Initial size of the disk in bytes.</param>
        /// <exception cref="ObjectDisposedException">Thrown if this handler has been disposed.</exception>
        /// <exception cref="ArgumentException">Thrown if path is null/empty or has unsupported extension.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if capacity is not positive.</exception>
        /// <exception cref="VirtualDiskException">Thrown if the disk image cannot be created.</exception>
        public void CreateDynamicDisk(string path, long capacity)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Disk image path must not be empty.", nameof(path));

            if (capacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be positive.");

            DiskImageEAL.ImageFormat format = DetectFormat(path);
            if (format == DiskImageEAL.ImageFormat.UndefinedImage)
                throw new ArgumentException(
                    $"Unsupported disk image extension: {Path.GetExtension(path)}", nameof(path));

            Close();

            try
            {
                // FileMode.Create overwrites any existing file; the stream's lifetime is handed to
                // the Disk.
                FileStream stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

                if (format == DiskImageEAL.ImageFormat.VHDImage)
                    _disk = DiscUtils.Vhd.Disk.InitializeDynamic(stream, Ownership.Dispose, capacity);
                else
                    _disk = DiscUtils.Vhdx.Disk.InitializeDynamic(stream, Ownership.Dispose, capacity);

                DiskFormat = format;
                FilePath   = path;
            }
            catch (Exception ex) when (ex is not VirtualDiskException)
            {
                throw new VirtualDiskException($"Failed to create dynamic disk image '{path}'.", ex);
            }
        }

        /// <summary>Creates a differencing disk image at the specified path.</summary>
        /// <param name="path">Path where the differencing disk will be created.</param>
        /// <param name="parentPath">Path to the parent disk image.</param>
        /// <exception cref="ObjectDisposedException">Thrown if this handler has been disposed.</exception>
        /// <exception cref="ArgumentException">Thrown if path is null/empty or has unsupported extension.</exception>
        /// <exception cref="FileNotFoundException">Thrown if the parent disk image does not exist.</exception>
        /// <exception cref="VirtualDiskException">Thrown if the differencing disk cannot be created.</exception>
        public void CreateDifferencingDisk(string path, string parentPath)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Disk image path must not be empty.", nameof(path));

            if (string.IsNullOrWhiteSpace(parentPath))
                throw new ArgumentException("Parent disk image path must not be empty.", nameof(parentPath));

            // Only the parent must exist; the child file is created by InitializeDifferencing.
            if (!File.Exists(parentPath))
                throw new FileNotFoundException("Parent disk image file not found.", parentPath);

            DiskImageEAL.ImageFormat format = DetectFormat(path);
            if (format == DiskImageEAL.ImageFormat.UndefinedImage)
                throw new ArgumentException(
                    $"Unsupported disk image extension: {Path.GetExtension(path)}", nameof(path));

            Close();

            try
            {
                // The child format follows the extension of path only; the parent may be either
                // format as long as DiscUtils accepts the pairing.
                if (format == DiskImageEAL.ImageFormat.VHDImage)
                    _disk = DiscUtils.Vhd.Disk.InitializeDifferencing(path, parentPath);
                else
                    _disk = DiscUtils.Vhdx.Disk.InitializeDifferencing(path, parentPath);

                DiskFormat = format;
                FilePath   = path;
            }
            catch (Exception ex) when (ex is not VirtualDiskException)
            {
                throw new VirtualDiskException(
                    $"Failed to create differencing disk '{path}' with parent '{parentPath}'.", ex);
            }
        }

        /// <summary>Gets the type of virtual disk (Fixed, Dynamic, or Differencing).</summary>
        /// <returns>The disk type.</returns>
        /// <exception cref="ObjectDisposedException">Thrown if this handler has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown if no disk is currently open.</exception>
        public VirtualDiskType GetDiskType()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_disk == null)
                throw new InvalidOperationException("No disk image is currently open.");

            try
            {
                // Determine type by checking if the disk is a differencing disk.
                if (_disk.Layers != null && _disk.Layers.Count() > 1)
                    return VirtualDiskType.Differencing;

                // For fixed vs dynamic, check if the file size matches the capacity
                if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
                {
                    FileInfo fileInfo = new FileInfo(FilePath);
                    // Fixed disks have a file size of at least 90% of the capacity
                    if (fileInfo.Length >= _disk.Capacity * 0.9)
                        return VirtualDiskType.Fixed;
                    else
                        return VirtualDiskType.Dynamic;
                }
            }
            catch
            {
                // Fall through
            }

            // Reached when the file cannot be found by FilePath (for example a handler whose
            // FilePath was cleared) or when any step above threw.
            return VirtualDiskType.Unknown;
        }

        /// <summary>
        /// Gets the sector size of the open disk image.
        /// Returns the disk geometry's BytesPerSector value, or 512 if geometry is unavailable.
        /// </summary>
        /// <returns>The sector size in bytes.</returns>
        /// <exception cref="ObjectDisposedException">Thrown if this handler has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown if no disk is currently open.</exception>
        public int GetSectorSize()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_disk == null)
                throw new InvalidOperationException("No disk image is currently open.");

            // VirtualDisk.Geometry provides BytesPerSector from the disk geometry
            Geometry? geometry = _disk.Geometry;
            // 512 is the classic sector size, used when the disk reports no geometry.
            return geometry.HasValue ? geometry.Value.BytesPerSector : 512;
        }

        /// <summary>
        /// Gets a VolumeManager for the open disk image.
        /// Use this to enumerate volumes and partitions within the disk image.
        /// </summary>
        /// <returns>The VolumeManager for the open disk.</returns>
        /// <exception cref="ObjectDisposedException">Thrown if this handler has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown if no disk is currently open.</exception>
        public VolumeManager GetVolumeManager()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_disk == null)
                throw new InvalidOperationException("No disk image is currently open.");

            // A new VolumeManager is built on every call; it reads the disk as it stands at that
            // moment.
            return new VolumeManager(_disk);
        }

        /// <summary>Closes the currently open disk image.</summary>
        public void Close()
        {
            if (_disk != null)
            {
                // Disposing the disk also disposes the stream it owns, releasing the file lock.
                _disk.Dispose();
                _disk      = null;
                DiskFormat = DiskImageEAL.ImageFormat.UndefinedImage;
                FilePath   = string.Empty;
            }
        }

        /// <summary>Releases all resources used by this handler.</summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                Close();
                // Set after Close so Dispose stays idempotent; Close itself skips the disposed
                // check and may still be called afterwards.
                _disposed = true;
            }
        }

        /// <summary>Determines the disk image format from a file path by extension.</summary>
        /// <param name="path">Path to the disk image file.</param>
        /// <returns>The detected format, or UndefinedImage if not recognized.</returns>
        public static DiskImageEAL.ImageFormat DetectFormat(string path)
        {
            string ext = Path.GetExtension(path);
            // Matching is by extension only, ignoring case; the file contents are not inspected.
            // ".avhd" and ".avhdx" snapshot files map to the same formats as their base types.
            if (string.Equals(ext, ".vhd", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".avhd", StringComparison.OrdinalIgnoreCase))
                return DiskImageEAL.ImageFormat.VHDImage;
            if (string.Equals(ext, ".vhdx", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".avhdx", StringComparison.OrdinalIgnoreCase))
                return DiskImageEAL.ImageFormat.VHDXImage;
            return DiskImageEAL.ImageFormat.UndefinedImage;
        }
    }
}
