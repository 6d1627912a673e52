using System.Buffers;

namespace ConnectivityPlane.Tunnel.Buffers;

/// <summary>
/// A buffer rented from an array pool that should be returned when no longer needed.
/// Implements ownership semantics - the holder owns the buffer and must dispose it.
/// </summary>
public readonly struct PooledBuffer : IDisposable
{
    private readonly byte[]? _array;
    private readonly int _length;
    
    /// <summary>
    /// Default instance with no array: every view is empty, Length is 0 and Dispose does nothing.
    /// </summary>
    public static readonly PooledBuffer Empty;
    public const int ReceiveBufferSize = 16384; // 16KB

    public Memory<byte> Memory => _array != null 
        ? new Memory<byte>(_array, 0, _length) 
        : Memory<byte>.Empty;

    public ReadOnlyMemory<byte> ReadOnlyMemory => _array != null
        ? new ReadOnlyMemory<byte>(_array, 0, _length)
        : ReadOnlyMemory<byte>.Empty;

    public Span<byte> Span => _array != null
        ? new Span<byte>(_array, 0, _length)
        : Span<byte>.Empty;

    public int Length => _length;

    private PooledBuffer(byte[] array, int length)
    {
        _array = array;
        _length = length;
    }

    /// <summary>
    /// Creates a pooled buffer rented from ArrayPool.Shared.
    /// </summary>
    public static PooledBuffer Rent(int minimumSize)
    {
        var array = ArrayPool<byte>.Shared.Rent(minimumSize);
        // Length is the requested size, not the array's size; the pool may hand back a larger
        // array, e.g. 1024 bytes for Rent(1000), and the views never show the extra bytes.
        return new PooledBuffer(array, minimumSize);
    }

    /// <summary>
    /// Creates a pooled buffer wrapping an existing array (for reuse patterns).
    /// </summary>
    public static PooledBuffer Create(byte[] array, int length)
    {
        return new PooledBuffer(array, length);
    }

    public void Dispose()
    {
        if (_array != null)
        {
            // Views taken earlier must not be used after this, since the pool can rent the same
            // array out again.
            ArrayPool<byte>.Shared.Return(_array);
        }
    }
}
