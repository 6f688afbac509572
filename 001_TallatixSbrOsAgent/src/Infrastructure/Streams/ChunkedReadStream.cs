namespace Tallatix.Sbr.OsAgent.Infrastructure.Streams;

/// <summary>
/// Read-only stream of a known length whose content comes in chunks: when one chunk is used up,
/// getNextChunkAsync is asked for the next one with the number of bytes read so far. Each chunk is
/// disposed once read.
/// </summary>
internal class ChunkedReadStream : Stream
{
    private readonly long _length;
    private readonly Func<long, Task<Stream>> _getNextChunkAsync;
    private Stream? _chunk;
    private long _position;

    public ChunkedReadStream(long length, Func<long, Task<Stream>> getNextChunkAsync)
    {
        _length = length;
        _getNextChunkAsync = getNextChunkAsync;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _length;

    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        while (_position < _length && buffer.Length > 0)
        {
            var fresh = _chunk is null;
            _chunk ??= await _getNextChunkAsync(_position);

            var read = await _chunk.ReadAsync(buffer[..(int)Math.Min(buffer.Length, _length - _position)], cancellationToken);
            if (read > 0)
            {
                _position += read;
                return read;
            }

            await _chunk.DisposeAsync();
            _chunk = null;
            if (fresh)
                throw new IOException($"No data at position {_position} of {_length}");
        }

        return 0;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _chunk?.Dispose();
        base.Dispose(disposing);
    }
}
