/*
 * Wraps one disk image file so callers can read its metadata and open its volumes' file systems,
 * using one of two backends chosen at creation. When VirtualDiskHandler.DetectFormat recognizes
 * the file, it is treated as a virtual disk; otherwise a native handle is obtained from
 * DiskImageEAL under EALLock. Create is the entry point, and nearly every public getter branches
 * on _isVirtualDisk: virtual disks get fixed or file-derived values, while native images pass the
 * stored handle to the native library. Per-volume file system objects are created lazily and
 * cached in two dictionaries keyed by volume number. Dispose releases those objects, the native
 * handle and the shared virtual disk handler.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.IO;
using MelsaRa.DiskImage.EAL.Lib.Support;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class ImageInformation : BaseInformation, IDisposable
    {
        /// <summary>
        /// Native handle returned by GetImageInformation. Virtual disk instances never set it, and
        /// Release sets it back to zero.
        /// </summary>
        internal IntPtr imageInformation = IntPtr.Zero;
        /// <summary>
        /// Set once by Release so teardown runs only once. The initializers also check it, so no
        /// new file systems are opened after release.
        /// </summary>
        private bool _released = false;
        private bool _isVirtualDisk = false;
        /// <summary>
        /// Opened lazily by EnsureVhdHandler and handed to every VhdImageFileSystem built by
        /// InitializeVhdFilesystem. Those file systems do not take ownership, so only Release
        /// disposes it.
        /// </summary>
        private VirtualDiskHandler? _vhdHandler;

        /// <summary>
        /// Native path: looks up the "filesystem" device factory key and asks for image
        /// information, with both calls made under EALLock. Create treats a zero handle as failure.
        /// </summary>
        private ImageInformation(string filename)
        {
            lock (EALLock)
            {
                ushort key = DiskImageEAL.GetDeviceFactoryKey(DiskImageEAL.imageInterface, "filesystem");
                imageInformation = DiskImageEAL.GetImageInformation(DiskImageEAL.imageInterface, key, filename);
                Filename = filename;
            }
        }

        /// <summary>
        /// Opens nothing: the virtual disk handler is opened on first need by EnsureVhdHandler.
        /// </summary>
        private ImageInformation(string filename, bool isVirtualDisk)
        {
            Filename = filename;
            _isVirtualDisk = isVirtualDisk;
        }

        /// <summary>
        /// Format detection runs first, so a recognized virtual disk never reaches the native
        /// library. A detected format on a missing file yields null, while an undetected format
        /// falls through to the native constructor.
        /// </summary>
        public static ImageInformation? Create(string filename)
        {
            var format = VirtualDiskHandler.DetectFormat(filename);
            if (format != DiskImageEAL.ImageFormat.UndefinedImage)
            {
                if (!File.Exists(filename)) return null;
                return new ImageInformation(filename, isVirtualDisk: true);
            }

            var ii = new ImageInformation(filename);
            // The discarded instance is never disposed, but its finalizer's Release frees nothing
            // because the handle is zero.
            if (ii.imageInformation == IntPtr.Zero) return null;
            return ii;
        }

        /// <summary>
        /// Passes false so the dictionaries of managed file systems are left alone during
        /// finalization; only the native handle and the handler are released.
        /// </summary>
        ~ImageInformation()
        {
            Release(false);
        }

        public void Dispose()
        {
            Release(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Order matters: cached file systems are disposed before _vhdHandler, which they borrow,
        /// and the native handle is freed under the same lock used to obtain it.
        /// </summary>
        private void Release(bool disposing)
        {
            if (_released) return;
            _released = true;

            if (disposing)
            {
                foreach (var kv in VolumeFilesystem)
                {
                    kv.Value.Dispose();
                }
                VolumeFilesystem.Clear();

                foreach (var kv in _vhdFileSystems)
                {
                    kv.Value.Dispose();
                }
                _vhdFileSystems.Clear();
            }

            // Virtual disk instances never hold a native handle, so there is nothing to free for
            // them.
            if (!_isVirtualDisk && imageInformation != IntPtr.Zero)
            {
                lock (EALLock)
                {
                    DiskImageEAL.FreeEalPointer(imageInformation);
                }
            }
            imageInformation = IntPtr.Zero;

            _vhdHandler?.Dispose();
            _vhdHandler = null;
        }

        public bool IsVirtualDisk => _isVirtualDisk;

        public DiskImageEAL.ImageFormat GetImageFormat()
        {
            // Virtual disks re-detect their format from the file on every call; native images
            // always report OODiskImage.
            if (_isVirtualDisk) return VirtualDiskHandler.DetectFormat(Filename);
            return DiskImageEAL.ImageFormat.OODiskImage;
        }

        public string GetCreationDate()
        {
            // Uses the host file's creation time in the sortable "s" pattern, or an empty string
            // if the file no longer exists.
            if (_isVirtualDisk)
            {
                return File.Exists(Filename)
                    ? File.GetCreationTime(Filename).ToString("s")
                    : string.Empty;
            }

            // Each native string getter fills a buffer with capacity 2048 and returns its
            // contents.
            var sb = new StringBuilder(2048);
            DiskImageEAL.GetImageCreationDate(imageInformation, sb);
            return sb.ToString();
        }

        public string GetCreationUser()
        {
            // Virtual disks carry no creator, computer, comment or ID metadata, so these getters
            // return empty strings.
            if (_isVirtualDisk) return string.Empty;
            var sb = new StringBuilder(2048);
            DiskImageEAL.GetImageCreationUser(imageInformation, sb);
            return sb.ToString();
        }

        public string GetCreationComputer()
        {
            if (_isVirtualDisk) return string.Empty;
            var sb = new StringBuilder(2048);
            DiskImageEAL.GetImageCreationComputer(imageInformation, sb);
            return sb.ToString();
        }

        public string GetComments()
        {
            if (_isVirtualDisk) return string.Empty;
            var sb = new StringBuilder(2048);
            DiskImageEAL.GetImageComments(imageInformation, sb);
            return sb.ToString();
        }

        public string GetID()
        {
            if (_isVirtualDisk) return string.Empty;
            var sb = new StringBuilder(2048);
            DiskImageEAL.GetImageID(imageInformation, sb);
            return sb.ToString();
        }

        public ImageDriveList GetDriveList()
        {
            return new ImageDriveList(this);
        }

        /// <summary>
        /// Returns null for native images and whenever constructing VirtualDiskInfo throws.
        /// </summary>
        public VirtualDiskInfo? GetVirtualDiskInfo()
        {
            if (!_isVirtualDisk) return null;
            try
            {
                return new VirtualDiskInfo(Filename);
            }
            catch
            {
                return null;
            }
        }

        public ulong GetDiskCount()
        {
            // A virtual disk file always counts as exactly one disk.
            if (_isVirtualDisk) return 1;
            return DiskImageEAL.GetImageDiskCount(imageInformation);
        }

        /// <summary>
        /// For virtual disks, returns the number of logical volumes the volume manager reports, or
        /// 0 if opening the handler or listing the volumes throws. For native images, the volume
        /// count is the disk count narrowed to int.
        /// </summary>
        public int GetVolumeCount()
        {
            if (_isVirtualDisk)
            {
                try
                {
                    EnsureVhdHandler();
                    var vm = _vhdHandler!.GetVolumeManager();
                    return vm.GetLogicalVolumes().Length;
                }
                catch
                {
                    return 0;
                }
            }
            return (int)GetDiskCount();
        }

        public bool IsIncrementalImage()
        {
            if (_isVirtualDisk) return false;
            return DiskImageEAL.IsIncrementalImage(imageInformation);
        }

        /// <summary>
        /// Returns an empty list for virtual disks, for non-incremental images and when the native
        /// list pointer is zero. Otherwise each entry is read by index, and the list is freed in
        /// the finally block even if a read throws.
        /// </summary>
        public IEnumerable<string> GetParentList()
        {
            var list = new List<string>();
            if (_isVirtualDisk) return list;
            if (!IsIncrementalImage())
            {
                return list;
            }

            var ptr = DiskImageEAL.GetParentImageList(imageInformation);
            if (ptr == IntPtr.Zero)
            {
                return list;
            }

            try
            {
                ulong size = DiskImageEAL.GetStringListSize(ptr);
                for (ulong i = 0; i < size; i++)
                {
                    var buf = new StringBuilder(2048);
                    DiskImageEAL.GetStringFromList(ptr, i, buf);
                    list.Add(buf.ToString());
                }
            }
            finally
            {
                DiskImageEAL.TryFreeStringList(ptr);
            }

            return list;
        }

        public IEnumerable<string> GetParentListIDs()
        {
            var list = new List<string>();
            if (_isVirtualDisk) return list;
            if (!IsIncrementalImage())
            {
                return list;
            }

            var ptr = DiskImageEAL.GetParentImageListIDs(imageInformation);
            if (ptr == IntPtr.Zero)
            {
                return list;
            }

            try
            {
                ulong size = DiskImageEAL.GetStringListSize(ptr);
                for (ulong i = 0; i < size; i++)
                {
                    var buf = new StringBuilder(2048);
                    DiskImageEAL.GetStringFromList(ptr, i, buf);
                    list.Add(buf.ToString());
                }
            }
            finally
            {
                DiskImageEAL.TryFreeStringList(ptr);
            }

            return list;
        }

        /// <summary>
        /// Unlike the parent lists, this one is read without checking whether the image is
        /// incremental.
        /// </summary>
        public IEnumerable<string> GetExcludedEntries()
        {
            var list = new List<string>();
            if (_isVirtualDisk) return list;
            var ptr = DiskImageEAL.GetExcludedEntries(imageInformation);
            if (ptr == IntPtr.Zero) return list;

            try
            {
                ulong size = DiskImageEAL.GetStringListSize(ptr);
                for (ulong i = 0; i < size; i++)
                {
                    var buf = new StringBuilder(2048);
                    DiskImageEAL.GetStringFromList(ptr, i, buf);
                    list.Add(buf.ToString());
                }
            }
            finally
            {
                DiskImageEAL.TryFreeStringList(ptr);
            }

            return list;
        }

        /// <summary>
        /// Reads the native root entry. Its UTF-16 name starts ulNameOffset bytes from the start of
        /// the struct, and usNameLength is a byte count, so 8 bytes gives 4 characters. The name
        /// and struct are copied out before the entry is freed; if FreeEntry reports failure,
        /// FreeHGlobal is used instead.
        /// </summary>
        private static void ProcessRootFS(DiskImageFileSystem filesystem, ref FileTree rootFileTree)
        {
            IntPtr entryStructPtr = DiskImageEAL.GetFileSystemRootEntry(filesystem.fileSystem);
            var entry = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(entryStructPtr);

            IntPtr namePtr = new IntPtr(entryStructPtr.ToInt64() + entry.ulNameOffset);
            string name = Marshal.PtrToStringUni(namePtr, entry.usNameLength / 2);

            if (!DiskImageEAL.FreeEntry(entryStructPtr))
            {
                Marshal.FreeHGlobal(entryStructPtr);
            }

            var nft = new FileTree()
            {
                Name = name,
                Parent = rootFileTree,
                Entry = entry
            };
            rootFileTree.Children.Add(nft);

            // The native walk puts the root's children under the new node and any siblings of the
            // root under the placeholder tree.
            filesystem.ProcessChildren(entry.llObjectID, ref nft);
            filesystem.ProcessSibling(entry.llObjectID, ref rootFileTree);
        }

        /// <summary>
        /// Virtual disks delegate to the single-argument overload and ignore imageVolume. Native
        /// images return null if the volume's file system cannot be opened; otherwise a synthetic
        /// "ROOT" node is returned with the real root entry as its child.
        /// </summary>
        public FileTree GetFileTree(int volumeID, ImageVolume imageVolume)
        {
            if (_isVirtualDisk) return GetFileTree(volumeID);
            if (!InitializeFilesystemIfNeccessary(volumeID, imageVolume)) return null;

            var fileTree = new FileTree
            {
                Name = "ROOT"
            };

            ProcessRootFS(VolumeFilesystem[volumeID], ref fileTree);

            return fileTree;
        }

        /// <summary>
        /// Only valid for virtual disks; it builds a fresh tree on each call from the cached
        /// VhdImageFileSystem.
        /// </summary>
        public FileTree GetFileTree(int volumeIndex)
        {
            if (_isVirtualDisk)
            {
                if (!InitializeVhdFilesystem(volumeIndex)) return null;
                return _vhdFileSystems[volumeIndex].BuildFileTree();
            }
            throw new InvalidOperationException("Use GetFileTree(int, ImageVolume) for native images, or call GetVolumeFileSystem(int) for VHD/VHDX.");
        }

        /// <summary>
        /// Adds an entry with a zero handle first, then opens it; a failed open leaves the zero
        /// handle, so a later call retries. The password is converted to a plain string only when
        /// one is given, otherwise an empty string is passed. The drive letter is stored even when
        /// the open fails.
        /// </summary>
        private bool InitializeFilesystemIfNeccessary(int volumeId, ImageVolume imageVolume, SecureString? password = null)
        {
            if (_released) return false;
            if (!VolumeFilesystem.ContainsKey(volumeId)) VolumeFilesystem.Add(volumeId, new ImageFileSystem());
            if (VolumeFilesystem[volumeId].fileSystem == IntPtr.Zero) //uninitalized
            {
                VolumeFilesystem[volumeId].fileSystem = DiskImageEAL.GetImageVolumeFileSystem(DiskImageEAL.imageInterface, Filename, volumeId,
                    ((password != null) ? SecureStringEx.ConvertToString(password) : null) ?? String.Empty,
                    DiskImageEAL.CommunicateStatus, DiskImageEAL.CommunicateCallback);
                VolumeFilesystem[volumeId].driveLetter = imageVolume.GetDriveLetter();
                if (VolumeFilesystem[volumeId].fileSystem == IntPtr.Zero) return false;
            }
            return true;
        }

        /// <summary>
        /// On success, returns the same cached instance on every call until Dispose.
        /// </summary>
        public ImageFileSystem? GetVolumeFileSystem(int volumeID, ImageVolume imageVolume, SecureString? password = null)
        {
            if (_isVirtualDisk) return GetVolumeFileSystem(volumeID);
            if (!InitializeFilesystemIfNeccessary(volumeID, imageVolume, password)) return null;

            if (VolumeFilesystem.ContainsKey(volumeID)) return VolumeFilesystem[volumeID];
            return null;
        }

        /// <summary>
        /// Virtual disk counterpart of the overload above; on a native image it throws instead of
        /// returning null.
        /// </summary>
        public VhdImageFileSystem? GetVolumeFileSystem(int volumeIndex)
        {
            if (_isVirtualDisk)
            {
                if (!InitializeVhdFilesystem(volumeIndex)) return null;
                return _vhdFileSystems[volumeIndex];
            }
            throw new InvalidOperationException("Use GetVolumeFileSystem(int, ImageVolume) for native images.");
        }

        /// <summary>
        /// Replaces the handler when it is missing or reports that it is not open, disposing the
        /// old one first.
        /// </summary>
        private void EnsureVhdHandler()
        {
            if (_vhdHandler == null || !_vhdHandler.IsOpen)
            {
                _vhdHandler?.Dispose();
                _vhdHandler = new VirtualDiskHandler();
                _vhdHandler.Open(Filename, FileAccess.Read);
            }
        }

        /// <summary>
        /// Only successes are cached, so a failed or throwing initialization returns false and is
        /// retried on the next call.
        /// </summary>
        private bool InitializeVhdFilesystem(int volumeIndex)
        {
            if (_released) return false;
            if (_vhdFileSystems.ContainsKey(volumeIndex)) return true;
            try
            {
                EnsureVhdHandler();
                var vfs = new VhdImageFileSystem();
                if (!vfs.Initialize(this, _vhdHandler!, volumeIndex))
                    return false;
                _vhdFileSystems[volumeIndex] = vfs;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Virtual disks are always reported as unencrypted and, below, as Forensic images.
        /// </summary>
        public DiskImageEAL.EncryptionTypes GetEncryptionType()
        {
            if (_isVirtualDisk) return DiskImageEAL.EncryptionTypes.NonEncryption;
            return (DiskImageEAL.EncryptionTypes)DiskImageEAL.GetImageEncryptionType(imageInformation);
        }

        public DiskImageEAL.ImageTypes GetImageType()
        {
            if (_isVirtualDisk) return DiskImageEAL.ImageTypes.Forensic;
            return (DiskImageEAL.ImageTypes)DiskImageEAL.GetImageType(imageInformation);
        }

        /// <summary>
        /// Keyed by native volume ID; _vhdFileSystems is keyed by logical volume index in the
        /// volume manager's order.
        /// </summary>
        private readonly Dictionary<int, ImageFileSystem> VolumeFilesystem = new();
        private readonly Dictionary<int, VhdImageFileSystem> _vhdFileSystems = new();
    }
}
