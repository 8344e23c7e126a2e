// Stand-in for the DiscUtils.Vhdx package (not served by the package registry): the virtual disk
// content of one VHDX layer, over the content of its parent for a differencing disk.
using DiscUtils.Streams;

namespace DiscUtils.Vhdx
{
    internal sealed class ContentStream : SparseStream
    {
        private readonly DiskImageFile _file;
        private readonly SparseStream? _parent;
        private readonly Ownership _ownsParent;
        private long _position;

        public ContentStream(DiskImageFile file, SparseStream? parent, Ownership ownsParent)
        {
            _file = file;
            _parent = parent;
            _ownsParent = ownsParent;
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => _file.CanWrite;
        public override long Length => _file.Capacity;

        public override long Position
        {
            get => _position;
            set => _position = value;
        }

        // Every byte of the disk can be read; the extents are not narrowed to allocated blocks.
        public override IEnumerable<StreamExtent> Extents => new[] { new StreamExtent(0, Length) };

        public override int Read(Span<byte> buffer)
        {
            int read = _file.Read(_position, buffer, _parent);
            _position += read;
            return read;
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(Read(buffer.Span));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            _file.Write(_position, buffer, _parent);
            _position += buffer.Length;
        }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            Write(buffer.Span);
            return ValueTask.CompletedTask;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            _position = origin switch
            {
                SeekOrigin.Begin => offset,
                SeekOrigin.Current => _position + offset,
                _ => Length + offset
            };
            return _position;
        }

        public override void Flush() => _file.Flush();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing && _ownsParent == Ownership.Dispose)
                _parent?.Dispose();
            base.Dispose(disposing);
        }
    }
}
