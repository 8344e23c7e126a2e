using System.Net;

namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// Streams a source without buffering it, reporting progress as the bytes are written out. The declared
/// length matters: without it the request would fall back to chunked encoding, which several storage
/// endpoints reject for a plain object PUT.
/// </summary>
internal sealed class ProgressStreamContent : HttpContent
{
    /// <summary>
    /// 256 KiB (262,144 bytes) per read and write, so progress is reported at most once per that
    /// many bytes; the last chunk may be shorter.
    /// </summary>
    private const int ChunkSize = 256 * 1024;

    private readonly Stream _source;
    private readonly long _length;
    private readonly FileStoreProgress? _progress;
    private readonly CancellationToken _cancellationToken;

    public ProgressStreamContent(
        Stream source, long length, FileStoreProgress? progress, CancellationToken cancellationToken)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _length = length;
        _progress = progress;
        _cancellationToken = cancellationToken;

        Headers.ContentLength = length;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        var buffer = new byte[ChunkSize];
        // Counts only the bytes written in this pass, so a replayed request reports progress from
        // zero again.
        long transferred = 0;

        // A replayed request (on a redirect or retry) must start from the beginning.
        if (_source.CanSeek) _source.Position = 0;

        while (true)
        {
            _cancellationToken.ThrowIfCancellationRequested();

            int read = await _source.ReadAsync(buffer.AsMemory(0, buffer.Length), _cancellationToken)
                                    .ConfigureAwait(false);
            if (read == 0) break;

            await stream.WriteAsync(buffer.AsMemory(0, read), _cancellationToken).ConfigureAwait(false);
            transferred += read;

            // A progress callback that returns false aborts the upload, and the abort surfaces as
            // cancellation rather than as an error.
            if (_progress is not null && !_progress(transferred, _length))
                throw new OperationCanceledException();
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        length = _length;
        return true;
    }
}
