// Stand-in for the DiscUtils.Vhdx package (not served by the package registry): the on-disk
// structures of the VHDX format that the reader and writer in this folder use.
using System.Buffers.Binary;
using System.Text;

namespace DiscUtils.Vhdx
{
    internal static class VhdxFormat
    {
        public const long KiB = 1024, MiB = 1024 * KiB;
        public const long HeaderOffset1 = 64 * KiB, HeaderOffset2 = 128 * KiB, HeaderSize = 4 * KiB;
        public const long RegionTableOffset1 = 192 * KiB, RegionTableOffset2 = 256 * KiB, RegionTableSize = 64 * KiB;

        public const ulong FileSignature = 0x656C696678646876; // "vhdxfile"
        public const uint HeaderSignature = 0x64616568;        // "head"
        public const uint RegionSignature = 0x69676572;        // "regi"
        public const ulong MetadataSignature = 0x617461646174656D; // "metadata"

        public static readonly Guid BatRegion = new("2DC27766-F623-4200-9D64-115E9BFD4A08");
        public static readonly Guid MetadataRegion = new("8B7CA206-4790-4B9A-B8FE-575F050F886E");
        public static readonly Guid FileParameters = new("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
        public static readonly Guid VirtualDiskSize = new("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
        public static readonly Guid VirtualDiskId = new("BECA12AB-B2E6-4523-93EF-C309E000C746");
        public static readonly Guid LogicalSectorSizeItem = new("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");
        public static readonly Guid PhysicalSectorSizeItem = new("CDA348C7-445D-4471-9CC9-E9885251C556");
        public static readonly Guid ParentLocator = new("A8D35F2D-B30B-454D-ABF7-D3D84834AB0C");
        public static readonly Guid ParentLocatorType = new("B04AEFB7-D19E-4A81-B789-25B8E9445913");

        // Payload block states in the block allocation table.
        public const int BlockNotPresent = 0, BlockFullyPresent = 6, BlockPartiallyPresent = 7;

        public static ulong BatEntry(int state, long fileOffset) => (ulong)(fileOffset / MiB) << 20 | (uint)state;
        public static int BatState(ulong entry) => (int)(entry & 7);
        public static long BatOffset(ulong entry) => (long)(entry >> 20) * MiB;

        /// <summary>Payload blocks per sector bitmap block.</summary>
        public static long ChunkRatio(long blockSize, int logicalSectorSize) => (1L << 23) * logicalSectorSize / blockSize;

        public static long BatEntryCount(long capacity, long blockSize, int logicalSectorSize, bool hasParent)
        {
            long chunkRatio = ChunkRatio(blockSize, logicalSectorSize);
            long dataBlocks = (capacity + blockSize - 1) / blockSize;
            long bitmapBlocks = (dataBlocks + chunkRatio - 1) / chunkRatio;
            return hasParent ? bitmapBlocks * (chunkRatio + 1) : dataBlocks + (dataBlocks - 1) / chunkRatio;
        }

        public static uint Crc32C(ReadOnlySpan<byte> data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x82F63B78 : crc >> 1;
            }
            return ~crc;
        }

        /// <summary>Stores the CRC-32C of the structure (its checksum field zeroed) at offset 4.</summary>
        public static void SetChecksum(Span<byte> structure)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(structure.Slice(4), 0);
            BinaryPrimitives.WriteUInt32LittleEndian(structure.Slice(4), Crc32C(structure));
        }

        public static bool HasValidChecksum(byte[] structure, uint signature)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(structure) != signature) return false;
            uint stored = BinaryPrimitives.ReadUInt32LittleEndian(structure.AsSpan(4));
            var copy = (byte[])structure.Clone();
            BinaryPrimitives.WriteUInt32LittleEndian(copy.AsSpan(4), 0);
            return Crc32C(copy) == stored;
        }

        public static byte[] ReadAt(Stream stream, long offset, int length)
        {
            var buffer = new byte[length];
            stream.Position = offset;
            stream.ReadExactly(buffer);
            return buffer;
        }

        public static void WriteAt(Stream stream, long offset, ReadOnlySpan<byte> data)
        {
            stream.Position = offset;
            stream.Write(data);
        }

        public static string ReadUtf16(ReadOnlySpan<byte> data) => Encoding.Unicode.GetString(data);
    }
}
