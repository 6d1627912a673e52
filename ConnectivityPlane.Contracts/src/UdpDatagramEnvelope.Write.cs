/*
 * Serializes the envelope into a caller-supplied span as a 40-byte big-endian header followed by
 * the payload. A running offset moves field by field, and both addresses go through WriteIPv4 so
 * each always takes exactly four bytes.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace ConnectivityPlane.Contracts;

public sealed partial class UdpDatagramEnvelope
{
    /// <summary>
    /// Writes the envelope in the layout that <see cref="TryParse"/> reads.
    /// The destination must hold <see cref="MinEnvelopeSize"/> plus the payload length.
    /// </summary>
    public void WriteTo(Span<byte> destination)
    {
        // The size check runs before any byte is written, so an oversized payload leaves the
        // destination untouched.
        if (Payload.Length > MaxPayloadSize)
            throw new InvalidOperationException($"Payload exceeds {MaxPayloadSize} bytes");

        // Resulting offsets: version 0, session 1–16, direction 17, source address 18–21 and port
        // 22–23, destination address 24–27 and port 28–29, timestamp 30–37, payload length 38–39,
        // payload from 40.
        var offset = 0;
        destination[offset++] = Version;

        SessionId.TryWriteBytes(destination.Slice(offset, 16));
        offset += 16;

        destination[offset++] = (byte)Direction;

        WriteIPv4(SourceAddress, destination.Slice(offset, 4));
        offset += 4;
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(offset, 2), SourcePort);
        offset += 2;

        WriteIPv4(DestinationAddress, destination.Slice(offset, 4));
        offset += 4;
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(offset, 2), DestinationPort);
        offset += 2;

        BinaryPrimitives.WriteInt64BigEndian(destination.Slice(offset, 8), TimestampMs);
        offset += 8;

        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(offset, 2), (ushort)Payload.Length);
        offset += 2;

        Payload.CopyTo(destination.Slice(offset));
    }

    private static void WriteIPv4(IPAddress? address, Span<byte> destination)
    {
        // Zeroing first means a null address, or an IPv6 address that is not IPv4-mapped, is
        // written as 0.0.0.0. TryWriteBytes fails for an IPv6 address in four bytes.
        destination.Clear();
        if (address is null)
            return;
        if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        address.TryWriteBytes(destination, out _);
    }
}
