// Stand-in for the DiscUtils.Vhdx package (not served by the package registry): one VHDX file
// (a layer of a disk). Reads and writes the payload blocks through the block allocation table;
// a block that a write reaches for the first time is appended at the end of the file.
using System.Buffers.Binary;
using System.Text;
using DiscUtils.Streams;
using static DiscUtils.Vhdx.VhdxFormat;

namespace DiscUtils.Vhdx
{
    public sealed class DiskImageFile : VirtualDiskLayer
    {
        private readonly Stream _stream;
        private readonly Ownership _ownsStream;
        private readonly string? _path;
        private readonly ulong[] _bat;
        private readonly long _batOffset;
        private readonly long _chunkRatio;
        private readonly Dictionary<string, string> _parentLocator = new(StringComparer.Ordinal);
        private bool _leaveBlocksAllocated;

        public DiskImageFile(Stream stream, Ownership ownsStream, string? path = null)
        {
            _stream = stream;
            _ownsStream = ownsStream;
            _path = path;

            if (BinaryPrimitives.ReadUInt64LittleEndian(ReadAt(stream, 0, 8)) != FileSignature)
                throw new IOException("Not a VHDX file: the file identifier is missing.");

            byte[] header = ReadCurrentHeader(stream);
            DataWriteGuid = new Guid(header.AsSpan(32, 16));
            // A non-empty log GUID means unreplayed log entries. This stub refuses such a file
            // outright instead of replaying the log.
            if (new Guid(header.AsSpan(48, 16)) != Guid.Empty)
                throw new NotSupportedException("The VHDX log holds entries that must be replayed first.");

            var regions = ReadRegionTable(stream);
            (long batOffset, _) = regions[BatRegion];
            (long metadataOffset, int metadataLength) = regions[MetadataRegion];
            ReadMetadata(ReadAt(stream, metadataOffset, metadataLength), out bool hasParent);
            NeedsParent = hasParent;

            _chunkRatio = ChunkRatio(BlockSize, LogicalSectorSize);
            long entries = BatEntryCount(Capacity, BlockSize, LogicalSectorSize, hasParent);
            byte[] bat = ReadAt(stream, batOffset, checked((int)(entries * 8)));
            _bat = new ulong[entries];
            for (int i = 0; i < entries; i++)
                _bat[i] = BinaryPrimitives.ReadUInt64LittleEndian(bat.AsSpan(i * 8));
            _batOffset = batOffset;
        }

        public override long Capacity => VirtualSize;
        private long VirtualSize { get; set; }
        public long BlockSize { get; private set; }
        public int LogicalSectorSize { get; private set; }
        public Guid DataWriteGuid { get; }
        public override Geometry Geometry => Geometry.FromCapacity(Capacity, LogicalSectorSize);
        public override bool IsSparse => !_leaveBlocksAllocated;
        public override bool NeedsParent { get; }
        public override bool CanWrite => _stream.CanWrite;
        public override string FullPath => _path ?? string.Empty;
        /// <summary>
        /// DiscUtils returns a locator for this file's folder, through which parents are found;
        /// this stub throws.
        /// </summary>
        public override FileLocator RelativeFileLocator =>
            throw new NotSupportedException("Parents are resolved through GetParentLocations.");

        /// <summary>The parent_linkage entry of the parent locator: the parent's DataWriteGuid.</summary>
        public Guid ParentLinkage =>
            _parentLocator.TryGetValue("parent_linkage", out string? value) && Guid.TryParse(value, out Guid guid) ? guid : Guid.Empty;

        /// <summary>The parent's candidate paths: relative_path (to this file), then the absolute ones.</summary>
        public override IEnumerable<string> GetParentLocations()
        {
            var paths = new List<string>();
            string folder = Path.GetDirectoryName(Path.GetFullPath(FullPath.Length > 0 ? FullPath : ".")) ?? string.Empty;
            if (_parentLocator.TryGetValue("relative_path", out string? relative))
                paths.Add(Path.GetFullPath(Path.Combine(folder, relative.Replace('\\', Path.DirectorySeparatorChar))));
            foreach (string key in new[] { "absolute_win32_path", "volume_path" })
            {
                if (_parentLocator.TryGetValue(key, out string? path))
                    paths.Add(path);
            }
            return paths;
        }

        public override SparseStream OpenContent(SparseStream? parent, Ownership ownsParent) =>
            new ContentStream(this, parent, ownsParent);

        private static byte[] ReadCurrentHeader(Stream stream)
        {
            byte[]? best = null;
            foreach (long offset in new[] { HeaderOffset1, HeaderOffset2 })
            {
                byte[] header = ReadAt(stream, offset, (int)HeaderSize);
                if (HasValidChecksum(header, HeaderSignature) &&
                    (best == null || BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(8)) > BinaryPrimitives.ReadUInt64LittleEndian(best.AsSpan(8))))
                    best = header;
            }
            return best ?? throw new IOException("Neither VHDX header is valid.");
        }

        private static Dictionary<Guid, (long Offset, int Length)> ReadRegionTable(Stream stream)
        {
            foreach (long offset in new[] { RegionTableOffset1, RegionTableOffset2 })
            {
                byte[] table = ReadAt(stream, offset, (int)RegionTableSize);
                if (!HasValidChecksum(table, RegionSignature))
                    continue;
                var regions = new Dictionary<Guid, (long, int)>();
                int count = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(8));
                for (int i = 0; i < count; i++)
                {
                    var entry = table.AsSpan(16 + i * 32, 32);
                    regions[new Guid(entry.Slice(0, 16))] = ((long)BinaryPrimitives.ReadUInt64LittleEndian(entry.Slice(16)), BinaryPrimitives.ReadInt32LittleEndian(entry.Slice(24)));
                }
                if (regions.ContainsKey(BatRegion) && regions.ContainsKey(MetadataRegion))
                    return regions;
            }
            throw new IOException("No valid VHDX region table.");
        }

        private void ReadMetadata(byte[] metadata, out bool hasParent)
        {
            if (BinaryPrimitives.ReadUInt64LittleEndian(metadata) != MetadataSignature)
                throw new IOException("The VHDX metadata table is missing.");
            hasParent = false;
            int count = BinaryPrimitives.ReadUInt16LittleEndian(metadata.AsSpan(10));
            for (int i = 0; i < count; i++)
            {
                var entry = metadata.AsSpan(32 + i * 32, 32);
                Guid id = new(entry.Slice(0, 16));
                var item = metadata.AsSpan(BinaryPrimitives.ReadInt32LittleEndian(entry.Slice(16)), BinaryPrimitives.ReadInt32LittleEndian(entry.Slice(20)));
                if (id == FileParameters)
                {
                    BlockSize = BinaryPrimitives.ReadUInt32LittleEndian(item);
                    uint flags = BinaryPrimitives.ReadUInt32LittleEndian(item.Slice(4));
                    _leaveBlocksAllocated = (flags & 1) != 0;
                    hasParent = (flags & 2) != 0;
                }
                else if (id == VirtualDiskSize) VirtualSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(item);
                else if (id == LogicalSectorSizeItem) LogicalSectorSize = BinaryPrimitives.ReadInt32LittleEndian(item);
                else if (id == ParentLocator) ReadParentLocator(item);
            }
            if (BlockSize == 0 || VirtualSize == 0 || LogicalSectorSize == 0)
                throw new IOException("The VHDX metadata lacks a required item.");
        }

        private void ReadParentLocator(ReadOnlySpan<byte> item)
        {
            int count = BinaryPrimitives.ReadUInt16LittleEndian(item.Slice(18));
            for (int i = 0; i < count; i++)
            {
                var entry = item.Slice(20 + i * 12, 12);
                string key = ReadUtf16(item.Slice(BinaryPrimitives.ReadInt32LittleEndian(entry), BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(8))));
                string value = ReadUtf16(item.Slice(BinaryPrimitives.ReadInt32LittleEndian(entry.Slice(4)), BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(10))));
                _parentLocator[key] = value;
            }
        }

        /// <summary>
        /// Reads virtual disk bytes at position from this file; sectors this file does not hold
        /// come from parent (a differencing disk) or read as zeros.
        /// </summary>
        internal int Read(long position, Span<byte> buffer, Stream? parent)
        {
            int total = (int)Math.Min(buffer.Length, Math.Max(0, Capacity - position));
            int done = 0;
            while (done < total)
            {
                long pos = position + done;
                long block = pos / BlockSize;
                int inBlock = (int)(pos % BlockSize);
                int count = (int)Math.Min(total - done, BlockSize - inBlock);
                ulong entry = _bat[block + block / _chunkRatio];
                var target = buffer.Slice(done, count);
                switch (BatState(entry))
                {
                    case BlockFullyPresent:
                        _stream.Position = BatOffset(entry) + inBlock;
                        _stream.ReadExactly(target);
                        break;
                    case BlockPartiallyPresent:
                        ReadPartialBlock(block, BatOffset(entry), pos, target, parent);
                        break;
                    default:
                        ReadParentOrZero(pos, target, parent);
                        break;
                }
                done += count;
            }
            return total;
        }

        private void ReadParentOrZero(long position, Span<byte> target, Stream? parent)
        {
            if (NeedsParent && parent != null)
            {
                parent.Position = position;
                parent.ReadExactly(target);
            }
            else
            {
                target.Clear();
            }
        }

        private void ReadPartialBlock(long block, long blockOffset, long position, Span<byte> target, Stream? parent)
        {
            long chunk = block / _chunkRatio;
            ulong bitmapEntry = _bat[chunk * (_chunkRatio + 1) + _chunkRatio];
            long chunkStart = chunk * _chunkRatio * BlockSize;
            for (int done = 0; done < target.Length;)
            {
                long sector = (position + done - chunkStart) / LogicalSectorSize;
                int inSector = (int)((position + done) % LogicalSectorSize);
                int count = Math.Min(target.Length - done, LogicalSectorSize - inSector);
                byte bits = BatState(bitmapEntry) == BlockFullyPresent
                    ? ReadAt(_stream, BatOffset(bitmapEntry) + sector / 8, 1)[0] : (byte)0;
                if ((bits & (1 << (int)(sector % 8))) != 0)
                {
                    _stream.Position = blockOffset + (position + done) % BlockSize;
                    _stream.ReadExactly(target.Slice(done, count));
                }
                else
                {
                    ReadParentOrZero(position + done, target.Slice(done, count), parent);
                }
                done += count;
            }
        }

        /// <summary>
        /// Writes virtual disk bytes at position. A block not yet held in this file is first
        /// appended, filled with its current content (from the parent, or zeros), and marked fully
        /// present in the block allocation table.
        /// </summary>
        internal void Write(long position, ReadOnlySpan<byte> buffer, Stream? parent)
        {
            if (position + buffer.Length > Capacity)
                throw new IOException("Write beyond the end of the virtual disk.");
            int done = 0;
            while (done < buffer.Length)
            {
                long pos = position + done;
                long block = pos / BlockSize;
                int inBlock = (int)(pos % BlockSize);
                int count = (int)Math.Min(buffer.Length - done, BlockSize - inBlock);
                long index = block + block / _chunkRatio;
                if (BatState(_bat[index]) != BlockFullyPresent)
                    AllocateBlock(block, index, parent);
                _stream.Position = BatOffset(_bat[index]) + inBlock;
                _stream.Write(buffer.Slice(done, count));
                done += count;
            }
        }

        private void AllocateBlock(long block, long index, Stream? parent)
        {
            var content = new byte[BlockSize];
            Read(block * BlockSize, content, parent);
            long offset = (_stream.Length + MiB - 1) / MiB * MiB;
            WriteAt(_stream, offset, content);
            _bat[index] = BatEntry(BlockFullyPresent, offset);
            Span<byte> entry = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(entry, _bat[index]);
            WriteAt(_stream, _batOffset + index * 8, entry);
        }

        internal void Flush() => _stream.Flush();

        /// <summary>
        /// Writes an empty VHDX to stream: file identifier, two headers, two region tables, an
        /// empty log, the metadata and the block allocation table. With allocateBlocks (a fixed
        /// disk) every payload block is placed in the file at once.
        /// </summary>
        internal static void Initialize(Stream stream, long capacity, long blockSize, bool allocateBlocks,
                                        DiskImageFile? parent = null, string? parentRelativePath = null, string? parentAbsolutePath = null)
        {
            const int sectorSize = 512;
            capacity = (capacity + sectorSize - 1) / sectorSize * sectorSize;
            bool hasParent = parent != null;
            long logOffset = MiB, metadataOffset = 2 * MiB, batOffset = 3 * MiB;
            long batEntries = BatEntryCount(capacity, blockSize, sectorSize, hasParent);
            long batLength = (batEntries * 8 + MiB - 1) / MiB * MiB;
            long payloadOffset = batOffset + batLength;

            var identifier = new byte[64 * KiB];
            BinaryPrimitives.WriteUInt64LittleEndian(identifier, FileSignature);
            Encoding.Unicode.GetBytes("DiscUtils.Vhdx stand-in").CopyTo(identifier, 8);
            WriteAt(stream, 0, identifier);

            Guid dataWriteGuid = Guid.NewGuid(), fileWriteGuid = Guid.NewGuid();
            for (int i = 0; i < 2; i++)
            {
                var header = new byte[HeaderSize];
                BinaryPrimitives.WriteUInt32LittleEndian(header, HeaderSignature);
                BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(8), (ulong)i);
                fileWriteGuid.TryWriteBytes(header.AsSpan(16));
                dataWriteGuid.TryWriteBytes(header.AsSpan(32));
                BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(66), 1);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(68), (uint)MiB);
                BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(72), (ulong)logOffset);
                SetChecksum(header);
                WriteAt(stream, i == 0 ? HeaderOffset1 : HeaderOffset2, header);
            }

            var regionTable = new byte[RegionTableSize];
            BinaryPrimitives.WriteUInt32LittleEndian(regionTable, RegionSignature);
            BinaryPrimitives.WriteUInt32LittleEndian(regionTable.AsSpan(8), 2);
            WriteRegion(regionTable.AsSpan(16), BatRegion, batOffset, batLength);
            WriteRegion(regionTable.AsSpan(48), MetadataRegion, metadataOffset, MiB);
            SetChecksum(regionTable);
            WriteAt(stream, RegionTableOffset1, regionTable);
            WriteAt(stream, RegionTableOffset2, regionTable);

            var items = new List<(Guid Id, byte[] Data, uint Flags)>
            {
                (FileParameters, FileParameterBytes((uint)blockSize, allocateBlocks ? 1u : hasParent ? 2u : 0u), 4),
                (VirtualDiskSize, BitConverter.GetBytes((ulong)capacity), 6),
                (VirtualDiskId, Guid.NewGuid().ToByteArray(), 6),
                (LogicalSectorSizeItem, BitConverter.GetBytes((uint)sectorSize), 6),
                (PhysicalSectorSizeItem, BitConverter.GetBytes(4096u), 6)
            };
            if (parent != null)
            {
                items.Add((ParentLocator, ParentLocatorBytes(new()
                {
                    ["parent_linkage"] = parent.DataWriteGuid.ToString("B"),
                    ["relative_path"] = parentRelativePath ?? string.Empty,
                    ["absolute_win32_path"] = parentAbsolutePath ?? string.Empty
                }), 4));
            }
            var metadata = new byte[MiB];
            BinaryPrimitives.WriteUInt64LittleEndian(metadata, MetadataSignature);
            BinaryPrimitives.WriteUInt16LittleEndian(metadata.AsSpan(10), (ushort)items.Count);
            int itemOffset = (int)(64 * KiB);
            for (int i = 0; i < items.Count; i++)
            {
                var entry = metadata.AsSpan(32 + i * 32, 32);
                items[i].Id.TryWriteBytes(entry);
                BinaryPrimitives.WriteInt32LittleEndian(entry.Slice(16), itemOffset);
                BinaryPrimitives.WriteInt32LittleEndian(entry.Slice(20), items[i].Data.Length);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.Slice(24), items[i].Flags);
                items[i].Data.CopyTo(metadata, itemOffset);
                itemOffset += (items[i].Data.Length + 7) / 8 * 8;
            }
            WriteAt(stream, metadataOffset, metadata);

            var bat = new byte[batLength];
            long chunkRatio = ChunkRatio(blockSize, sectorSize);
            long dataBlocks = (capacity + blockSize - 1) / blockSize;
            for (long block = 0; allocateBlocks && block < dataBlocks; block++)
                BinaryPrimitives.WriteUInt64LittleEndian(bat.AsSpan((int)((block + block / chunkRatio) * 8)), BatEntry(BlockFullyPresent, payloadOffset + block * blockSize));
            WriteAt(stream, batOffset, bat);
            stream.SetLength(allocateBlocks ? payloadOffset + dataBlocks * blockSize : payloadOffset);
            stream.Flush();
        }

        private static void WriteRegion(Span<byte> entry, Guid id, long offset, long length)
        {
            id.TryWriteBytes(entry);
            BinaryPrimitives.WriteUInt64LittleEndian(entry.Slice(16), (ulong)offset);
            BinaryPrimitives.WriteUInt32LittleEndian(entry.Slice(24), (uint)length);
            BinaryPrimitives.WriteUInt32LittleEndian(entry.Slice(28), 1);
        }

        private static byte[] FileParameterBytes(uint blockSize, uint flags)
        {
            var data = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(data, blockSize);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), flags);
            return data;
        }

        private static byte[] ParentLocatorBytes(Dictionary<string, string> entries)
        {
            using var data = new MemoryStream();
            data.Write(ParentLocatorType.ToByteArray());
            data.Write(new byte[2]);
            data.Write(BitConverter.GetBytes((ushort)entries.Count));
            int textOffset = 20 + entries.Count * 12;
            var text = new MemoryStream();
            foreach (var (key, value) in entries)
            {
                byte[] keyBytes = Encoding.Unicode.GetBytes(key), valueBytes = Encoding.Unicode.GetBytes(value);
                data.Write(BitConverter.GetBytes(textOffset + (int)text.Length));
                data.Write(BitConverter.GetBytes(textOffset + (int)text.Length + keyBytes.Length));
                data.Write(BitConverter.GetBytes((ushort)keyBytes.Length));
                data.Write(BitConverter.GetBytes((ushort)valueBytes.Length));
                text.Write(keyBytes);
                text.Write(valueBytes);
            }
            data.Write(text.ToArray());
            return data.ToArray();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _ownsStream == Ownership.Dispose)
                _stream.Dispose();
            base.Dispose(disposing);
        }
    }
}
