using System.Security.Cryptography;

namespace GALRALIX.Core;

/// <summary>A read-only view of <c>length</c> bytes of a stream, starting at <c>offset</c>. It moves
/// the underlying stream there once and then reads on, so nothing else may move it meanwhile; the
/// underlying stream stays open when the view is disposed.</summary>
public sealed class BoundedStream : Stream
{
    private readonly Stream _inner;
    private readonly long _length;
    private long _position;

    public BoundedStream(Stream inner, long offset, long length)
    {
        _inner = inner;
        _length = length;
        inner.Position = offset;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        long left = _length - _position;
        if (left <= 0) return 0;
        int n = _inner.Read(buffer, offset, (int)Math.Min(count, left));
        _position += n;
        return n;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _length;
    public override long Position { get => _position; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}

/// <summary>Passes reads through and hashes every byte read.</summary>
public sealed class HashingStream(Stream inner) : Stream
{
    private readonly SHA256 _sha = SHA256.Create();
    private string? _hash;

    /// <summary>Lower-case hex SHA-256 of all bytes read so far; reading it ends the hash.</summary>
    public string Hash
    {
        get
        {
            if (_hash is null)
            {
                _sha.TransformFinalBlock([], 0, 0);
                _hash = BitConverter.ToString(_sha.Hash).Replace("-", "").ToLowerInvariant();
            }
            return _hash;
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int n = inner.Read(buffer, offset, count);
        if (n > 0) _sha.TransformBlock(buffer, offset, n, null, 0);
        return n;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _sha.Dispose();
        base.Dispose(disposing);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
