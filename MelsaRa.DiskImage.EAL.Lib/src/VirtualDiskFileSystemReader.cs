using DiscUtils;

namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// Reads the file system of one volume of an open virtual disk. All volumes of a disk share
    /// its stream, so every access runs under the lock the disk's handler hands in.
    /// </summary>
    public sealed class VirtualDiskFileSystemReader : IDisposable
    {
        private readonly object _syncRoot;
        private DiscFileSystem? _fileSystem;

        public VirtualDiskFileSystemReader(object syncRoot)
        {
            _syncRoot = syncRoot ?? throw new ArgumentNullException(nameof(syncRoot));
        }

        /// <summary>
        /// Opens the first file system DiscUtils detects on the volume.
        /// </summary>
        public void Open(LogicalVolumeInfo volume)
        {
            lock (_syncRoot)
            {
                var detected = FileSystemManager.DetectFileSystems(volume);
                if (detected.Count == 0)
                    throw new VirtualDiskException($"No supported file system on volume '{volume.Identity}'.");

                _fileSystem?.Dispose();
                _fileSystem = detected[0].Open(volume);
            }
        }

        /// <summary>
        /// The entries of one folder; path is volume-relative, "\" for the root.
        /// </summary>
        public IReadOnlyList<VirtualDiskFileEntry> GetEntries(string path)
        {
            lock (_syncRoot)
            {
                var fileSystem = OpenFileSystem;
                string folder = path.TrimEnd('\\');
                var entries = new List<VirtualDiskFileEntry>();
                foreach (DiscFileSystemInfo info in fileSystem.GetDirectoryInfo(folder.Length == 0 ? "\\" : folder).GetFileSystemInfos())
                {
                    bool isDirectory = (info.Attributes & FileAttributes.Directory) != 0;
                    string fullPath = folder + "\\" + info.Name;
                    entries.Add(new VirtualDiskFileEntry
                    {
                        Name = info.Name,
                        FullPath = fullPath,
                        IsDirectory = isDirectory,
                        Length = isDirectory ? 0 : fileSystem.GetFileLength(fullPath),
                        Attributes = info.Attributes,
                        CreationTimeUtc = info.CreationTimeUtc,
                        LastWriteTimeUtc = info.LastWriteTimeUtc,
                        LastAccessTimeUtc = info.LastAccessTimeUtc
                    });
                }
                return entries;
            }
        }

        /// <summary>
        /// Copies one file of the volume to destinationFile, replacing a file that is there.
        /// </summary>
        public void ExtractFile(string path, string destinationFile)
        {
            lock (_syncRoot)
            {
                var fileSystem = OpenFileSystem;
                using (Stream source = fileSystem.OpenFile(path, FileMode.Open, FileAccess.Read))
                using (var target = new FileStream(destinationFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    source.CopyTo(target);
                }
                File.SetLastWriteTimeUtc(destinationFile, fileSystem.GetLastWriteTimeUtc(path));
            }
        }

        private DiscFileSystem OpenFileSystem =>
            _fileSystem ?? throw new InvalidOperationException("No volume is open.");

        public void Dispose()
        {
            lock (_syncRoot)
            {
                _fileSystem?.Dispose();
                _fileSystem = null;
            }
        }
    }
}
