using System.Buffers;
using ConnectivityPlane.Tunnel.Messages;

namespace ConnectivityPlane.Tunnel.Framing;

/// <summary>
/// A complete tunnel packet (header + payload).
/// </summary>
public sealed class TunnelPacket
{
    /// <summary>
    /// Maximum payload size (max datagram - header).
    /// </summary>
    public const int MaxPayloadSize = 65535 - TunnelPacketHeader.HeaderSize;

    /// <summary>
    /// MaxPayloadSize is 65535 - 24 = 65511 bytes, so header plus payload never exceeds 65535.
    /// </summary>
    public TunnelPacketHeader Header { get; }
    public ReadOnlyMemory<byte> Payload { get; }

    private TunnelPacket(TunnelPacketHeader header, ReadOnlyMemory<byte> payload)
    {
        Header = header;
        Payload = payload;
    }

    /// <summary>
    /// Create a new tunnel packet.
    /// </summary>
    public static TunnelPacket Create(
        TunnelMessageType type,
        Guid sessionId,
        uint sequence,
        ReadOnlyMemory<byte> payload)
    {
        // The payload is referenced, not copied, so the caller must leave that memory unchanged
        // until the packet is serialized.
        if (payload.Length > MaxPayloadSize)
            throw new ArgumentException($"Payload exceeds maximum size of {MaxPayloadSize}", nameof(payload));

        var header = TunnelPacketHeader.Create(type, sessionId, sequence);
        return new TunnelPacket(header, payload);
    }

    /// <summary>
    /// Create a tunnel packet with no payload.
    /// </summary>
    public static TunnelPacket Create(TunnelMessageType type, Guid sessionId, uint sequence)
    {
        return Create(type, sessionId, sequence, ReadOnlyMemory<byte>.Empty);
    }

    /// <summary>
    /// Serialize the packet to bytes.
    /// </summary>
    public byte[] ToBytes()
    {
        // The header fills bytes 0-23 and the payload follows; a 100-byte payload gives 124 bytes.
        var result = new byte[TunnelPacketHeader.HeaderSize + Payload.Length];
        Header.WriteTo(result);
        Payload.Span.CopyTo(result.AsSpan(TunnelPacketHeader.HeaderSize));
        return result;
    }

    /// <summary>
    /// Serialize the packet to a buffer.
    /// </summary>
    public void WriteTo(IBufferWriter<byte> writer)
    {
        // GetSpan may return more than requested, so Advance commits only the header plus payload
        // length.
        var span = writer.GetSpan(TunnelPacketHeader.HeaderSize + Payload.Length);
        Header.WriteTo(span);
        Payload.Span.CopyTo(span[TunnelPacketHeader.HeaderSize..]);
        writer.Advance(TunnelPacketHeader.HeaderSize + Payload.Length);
    }

    /// <summary>
    /// Parse a packet from bytes.
    /// </summary>
    public static TunnelPacket Parse(ReadOnlySpan<byte> data)
    {
        // The payload is everything after the header and may be empty. It is copied so the packet
        // outlives the input span.
        if (data.Length < TunnelPacketHeader.HeaderSize)
            throw new ArgumentException("Data too short for packet header", nameof(data));

        var header = TunnelPacketHeader.ReadFrom(data);
        var payload = data[TunnelPacketHeader.HeaderSize..].ToArray();

        return new TunnelPacket(header, payload);
    }

    /// <summary>
    /// Try to parse a packet from bytes.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out TunnelPacket? packet)
    {
        // Returns false instead of throwing when the input is shorter than the header.
        if (data.Length < TunnelPacketHeader.HeaderSize)
        {
            packet = null;
            return false;
        }

        if (!TunnelPacketHeader.TryReadFrom(data, out var header))
        {
            packet = null;
            return false;
        }

        var payload = data[TunnelPacketHeader.HeaderSize..].ToArray();
        packet = new TunnelPacket(header, payload);
        return true;
    }
}
