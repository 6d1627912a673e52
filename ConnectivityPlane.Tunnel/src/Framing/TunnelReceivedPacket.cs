/*
 * Holds an already parsed header and a view of the payload inside the pooled buffer the packet
 * arrived in, so the payload stays usable only until Dispose disposes that buffer.
 */
using System.Buffers;
using ConnectivityPlane.Tunnel.Buffers;

namespace ConnectivityPlane.Tunnel.Framing;

/// <summary>
/// A received tunnel packet with pooled buffer.
/// </summary>
public readonly struct TunnelReceivedPacket : IDisposable
{
    private readonly PooledBuffer _buffer;

    public TunnelPacketHeader Header { get; }
    public ReadOnlyMemory<byte> Payload { get; }

    public TunnelReceivedPacket(
        TunnelPacketHeader header,
        PooledBuffer buffer,
        int payloadLength)
    {
        Header = header;
        _buffer = buffer;
        // The view starts after the 24-byte header, so Slice throws unless the buffer holds
        // HeaderSize + payloadLength bytes.
        Payload = buffer.Memory.Slice(TunnelPacketHeader.HeaderSize, payloadLength);
    }

    public void Dispose()
    {
        _buffer.Dispose();
    }
}
