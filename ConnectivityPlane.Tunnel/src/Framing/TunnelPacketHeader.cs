using System.Buffers.Binary;

namespace ConnectivityPlane.Tunnel.Framing;

/// <summary>
/// Fixed-size packet header (24 bytes) for tunnel protocol.
/// </summary>
public readonly struct TunnelPacketHeader
{
    /// <summary>
    /// Header size in bytes.
    /// </summary>
    public const int HeaderSize = 24;

    /// <summary>
    /// Protocol version.
    /// </summary>
    public const byte CurrentVersion = 2;

    /// <summary>
    /// Protocol version.
    /// </summary>
    public byte Version { get; init; }

    /// <summary>
    /// Message type.
    /// </summary>
    public TunnelMessageType Type { get; init; }

    /// <summary>
    /// Session identifier for routing and replay protection.
    /// </summary>
    public Guid SessionId { get; init; }

    /// <summary>
    /// Sequence number for datagram reliability.
    /// </summary>
    public uint Sequence { get; init; }

    /// <summary>
    /// Create a new header.
    /// </summary>
    public static TunnelPacketHeader Create(TunnelMessageType type, Guid sessionId, uint sequence)
    {
        // Always stamps CurrentVersion, while headers read from the wire keep whatever version
        // byte they carry.
        return new TunnelPacketHeader
        {
            Version = CurrentVersion,
            Type = type,
            SessionId = sessionId,
            Sequence = sequence
        };
    }

    /// <summary>
    /// Write this header to a buffer.
    /// </summary>
    public void WriteTo(Span<byte> buffer)
    {
        // Layout: byte 0 version, byte 1 type, bytes 2-3 reserved zero, bytes 4-19 session ID,
        // bytes 20-23 sequence big-endian; 1+1+2+16+4 = 24.
        if (buffer.Length < HeaderSize)
            throw new ArgumentException($"Buffer must be at least {HeaderSize} bytes", nameof(buffer));

        // 1 byte version
        buffer[0] = Version;

        // 1 byte message type
        buffer[1] = (byte)Type;

        // 2 bytes reserved (write as zeros)
        buffer[2] = 0;
        buffer[3] = 0;

        // 16 bytes session ID
        if (!SessionId.TryWriteBytes(buffer.Slice(4, 16)))
            throw new InvalidOperationException("Failed to write session ID");

        // 4 bytes sequence (big-endian)
        BinaryPrimitives.WriteUInt32BigEndian(buffer.Slice(20, 4), Sequence);
    }

    /// <summary>
    /// Read a header from a buffer.
    /// </summary>
    public static TunnelPacketHeader ReadFrom(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < HeaderSize)
            throw new ArgumentException($"Buffer must be at least {HeaderSize} bytes", nameof(buffer));

        // Version and type are not validated, and the reserved bytes are ignored, so an unknown
        // type byte becomes an undeclared enum value. The session ID uses Guid's default byte
        // order on both write and read, so changing only one side breaks round-trips.
        return new TunnelPacketHeader
        {
            Version = buffer[0],
            Type = (TunnelMessageType)buffer[1],
            SessionId = new Guid(buffer.Slice(4, 16)),
            Sequence = BinaryPrimitives.ReadUInt32BigEndian(buffer.Slice(20, 4))
        };
    }

    /// <summary>
    /// Try to read a header from a buffer.
    /// </summary>
    public static bool TryReadFrom(ReadOnlySpan<byte> buffer, out TunnelPacketHeader header)
    {
        if (buffer.Length < HeaderSize)
        {
            header = default;
            return false;
        }

        // This cannot throw, because the length was already checked above.
        header = ReadFrom(buffer);
        return true;
    }
}
