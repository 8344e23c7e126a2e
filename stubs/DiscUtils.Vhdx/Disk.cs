// Stand-in for the DiscUtils.Vhdx package (not served by the package registry): a VHDX virtual
// disk with its parent chain. Opens fixed, dynamic and differencing VHDX files, and creates them
// (InitializeFixed, InitializeDynamic, InitializeDifferencing), with only the members that
// MelsaRa.DiskImage.EAL.Lib calls.
using DiscUtils.Streams;

namespace DiscUtils.Vhdx
{
    public sealed class Disk : VirtualDisk
    {
        private const long FixedBlockSize = 1 * VhdxFormat.MiB;
        private const long DynamicBlockSize = 32 * VhdxFormat.MiB;

        private readonly DiskImageFile _file;
        private readonly Disk? _parent;
        private SparseStream? _content;

        public Disk(Stream stream, Ownership ownsStream)
        {
            _file = new DiskImageFile(stream, ownsStream);
            if (_file.NeedsParent)
                throw new NotSupportedException("A differencing VHDX is opened by its path, so that its parent can be found.");
        }

        public Disk(string path, FileAccess access)
        {
            var share = access == FileAccess.Read ? FileShare.Read : FileShare.None;
            _file = new DiskImageFile(new FileStream(path, FileMode.Open, access, share), Ownership.Dispose, Path.GetFullPath(path));
            if (!_file.NeedsParent)
                return;
            try
            {
                string parentPath = _file.GetParentLocations().FirstOrDefault(File.Exists)
                    ?? throw new FileNotFoundException("The parent of the differencing VHDX was not found.", path);
                _parent = new Disk(parentPath, FileAccess.Read);
                if (_parent._file.DataWriteGuid != _file.ParentLinkage)
                    throw new IOException($"'{parentPath}' is not the parent this differencing VHDX was made from.");
            }
            catch
            {
                _parent?.Dispose();
                _file.Dispose();
                throw;
            }
        }

        public static Disk InitializeFixed(Stream stream, Ownership ownsStream, long capacity)
        {
            DiskImageFile.Initialize(stream, capacity, FixedBlockSize, allocateBlocks: true);
            return new Disk(stream, ownsStream);
        }

        public static Disk InitializeDynamic(Stream stream, Ownership ownsStream, long capacity)
        {
            DiskImageFile.Initialize(stream, capacity, DynamicBlockSize, allocateBlocks: false);
            return new Disk(stream, ownsStream);
        }

        /// <summary>
        /// Creates the differencing disk path over parentPath (a VHDX) and opens it for writing.
        /// </summary>
        public static Disk InitializeDifferencing(string path, string parentPath)
        {
            using (var parent = new Disk(parentPath, FileAccess.Read))
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                string fullParent = Path.GetFullPath(parentPath);
                string relative = Path.GetRelativePath(Path.GetDirectoryName(Path.GetFullPath(path))!, fullParent);
                DiskImageFile.Initialize(stream, parent.Capacity, DynamicBlockSize, allocateBlocks: false,
                                         parent._file, relative, fullParent);
            }
            return new Disk(path, FileAccess.ReadWrite);
        }

        public override bool CanWrite => _file.CanWrite;
        public override long Capacity => _file.Capacity;
        public override Geometry? Geometry => _file.Geometry;
        public override VirtualDiskClass DiskClass => VirtualDiskClass.HardDisk;

        public override SparseStream Content =>
            _content ??= _file.OpenContent(_parent?.Content, Ownership.None);

        public override IEnumerable<VirtualDiskLayer> Layers =>
            new VirtualDiskLayer[] { _file }.Concat(_parent?.Layers ?? Enumerable.Empty<VirtualDiskLayer>());

        public override VirtualDiskTypeInfo DiskTypeInfo => new()
        {
            Name = "VHDX",
            Variant = _file.NeedsParent ? "differencing" : _file.IsSparse ? "dynamic" : "fixed",
            CanBeHardDisk = true,
            DeterministicGeometry = true,
            PreservesBiosGeometry = false,
            CalcGeometry = c => DiscUtils.Geometry.FromCapacity(c)
        };

        /// <summary>
        /// DiscUtils creates the differencing disk on the given file system here; this stub throws
        /// and supports only local paths.
        /// </summary>
        public override VirtualDisk CreateDifferencingDisk(DiscFileSystem fileSystem, string path) =>
            throw new NotSupportedException("Differencing disks are created on the local file system.");

        public override VirtualDisk CreateDifferencingDisk(string path, bool useAsync) =>
            InitializeDifferencing(path, _file.FullPath);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _content?.Dispose();
                _file.Dispose();
                _parent?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
