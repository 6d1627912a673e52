using System.Buffers.Binary;
using System.Net;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Binary envelope format for forwarding UDP datagrams between client and gateway.
/// This format preserves the original source/destination endpoints through the forwarding layer.
/// </summary>
public sealed partial class UdpDatagramEnvelope
{
    /// <summary>
    /// Envelope format version. Current version is 1.
    /// </summary>
    public byte Version { get; init; } = CurrentVersion;

    /// <summary>
    /// Current envelope version.
    /// </summary>
    public const byte CurrentVersion = 1;

    /// <summary>
    /// Minimum envelope size: 1 byte version + 16 bytes GUID + 1 byte direction +
    /// 4 bytes src IP + 2 bytes src port + 4 bytes dst IP + 2 bytes dst port +
    /// 8 bytes timestamp + 2 bytes payload length = 40 bytes.
    /// </summary>
    public const int MinEnvelopeSize = 40;

    /// <summary>
    /// Maximum payload size to prevent oversized datagrams.
    /// </summary>
    public const int MaxPayloadSize = 1472; // Standard Ethernet MTU - UDP header

    /// <summary>
    /// Session identifier this datagram belongs to.
    /// </summary>
    public Guid SessionId { get; init; }

    /// <summary>
    /// Direction indicator: client-to-gateway or gateway-to-client.
    /// </summary>
    public UdpDirection Direction { get; init; }

    /// <summary>
    /// Source IP address. Present in client-to-gateway datagrams.
    /// </summary>
    public IPAddress? SourceAddress { get; init; }

    /// <summary>
    /// Source port. Present in client-to-gateway datagrams.
    /// </summary>
    public ushort SourcePort { get; init; }

    /// <summary>
    /// Destination IP address. Always present for routing.
    /// </summary>
    public required IPAddress DestinationAddress { get; init; }

    /// <summary>
    /// Destination port. Always present for routing.
    /// </summary>
    public required ushort DestinationPort { get; init; }

    /// <summary>
    /// Original UDP payload.
    /// </summary>
    public required byte[] Payload { get; init; }

    /// <summary>
    /// Unix timestamp milliseconds for observability.
    /// </summary>
    public long TimestampMs { get; init; }

    /// <summary>
    /// Serializes the envelope to bytes.
    /// </summary>
    public byte[] ToBytes()
    {
        // The buffer is the fixed 40-byte header plus the payload. For example, a 100-byte payload
        // gives a 140-byte array that WriteTo must fill exactly.
        var bufferSize = MinEnvelopeSize + Payload.Length;
        var buffer = new byte[bufferSize];
        WriteTo(buffer.AsSpan());
        return buffer;
    }

    /// <summary>
    /// Serializes the envelope to bytes using a rented buffer.
    /// Caller is responsible for returning the buffer to the pool.
    /// </summary>
    /// <returns>A tuple of (rented buffer, actual length used)</returns>
    public (byte[] buffer, int length) ToBytesPooled()
    {
        var bufferSize = MinEnvelopeSize + Payload.Length;
        // Rent may hand back a larger array. Only the first bufferSize bytes are written, so
        // callers must use the returned length, not buffer.Length.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(bufferSize);
        WriteTo(buffer.AsSpan(0, bufferSize));
        return (buffer, bufferSize);
    }

    /// <summary>
    /// Deserializes an envelope from bytes using efficient span-based parsing.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out UdpDatagramEnvelope? envelope)
    {
        envelope = null;

        // Anything shorter than the fixed header cannot hold every field. Rejecting it here keeps
        // the fixed-size slices below inside the span.
        if (data.Length < MinEnvelopeSize)
            return false;

        // Read offsets: version 0, session 1–16, direction 17, source IP 18–21, source port 22–23,
        // destination IP 24–27, destination port 28–29, timestamp 30–37, length 38–39, payload
        // from 40.
        var offset = 0;

        // Version (1 byte)
        var version = data[offset++];
        // Only version 1 is accepted. Any other first byte returns false with envelope left null.
        if (version != CurrentVersion)
            return false;

        // SessionId (16 bytes)
        var sessionId = new Guid(data.Slice(offset, 16));
        offset += 16;

        // Direction (1 byte)
        var direction = (UdpDirection)data[offset++];

        // SourceAddress (4 bytes, IPv4)
        var sourceAddress = new IPAddress(data.Slice(offset, 4));
        // Both addresses are read as 4-byte IPv4 values.
        offset += 4;

        // SourcePort (2 bytes)
        var sourcePort = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));
        offset += 2;

        // DestinationAddress (4 bytes, IPv4)
        var destAddress = new IPAddress(data.Slice(offset, 4));
        offset += 4;

        // DestinationPort (2 bytes)
        var destPort = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));
        offset += 2;

        // Timestamp (8 bytes)
        var timestampMs = BinaryPrimitives.ReadInt64BigEndian(data.Slice(offset, 8));
        offset += 8;

        // Payload length (2 bytes)
        var payloadLength = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));
        offset += 2;

        // Payload
        if (data.Length < offset + payloadLength)
            return false;

        // The payload is copied, so the envelope does not depend on the caller's buffer after
        // parsing.
        var payload = data.Slice(offset, payloadLength).ToArray();

        envelope = new UdpDatagramEnvelope
        {
            Version = version,
            SessionId = sessionId,
            Direction = direction,
            SourceAddress = sourceAddress,
            SourcePort = sourcePort,
            DestinationAddress = destAddress,
            DestinationPort = destPort,
            TimestampMs = timestampMs,
            Payload = payload
        };

        return true;
    }

    /// <summary>
    /// Creates a client-to-gateway envelope for a DISCOVERY datagram.
    /// </summary>
    public static UdpDatagramEnvelope CreateDiscoveryRequest(
        Guid sessionId,
        IPEndPoint source,
        IPEndPoint destination,
        byte[] payload)
    {
        // IPEndPoint ports lie in 0–65535, so the ushort cast keeps the value. The timestamp is
        // taken when the envelope is created.
        return new UdpDatagramEnvelope
        {
            SessionId = sessionId,
            Direction = UdpDirection.ClientToGateway,
            SourceAddress = source.Address,
            SourcePort = (ushort)source.Port,
            DestinationAddress = destination.Address,
            DestinationPort = (ushort)destination.Port,
            Payload = payload,
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// Creates a gateway-to-client envelope for a DISCOVERY announcement.
    /// </summary>
    public static UdpDatagramEnvelope CreateRadioAnnouncement(
        Guid sessionId,
        IPEndPoint source,
        IPEndPoint destination,
        byte[] payload)
    {
        return new UdpDatagramEnvelope
        {
            SessionId = sessionId,
            Direction = UdpDirection.GatewayToClient,
            SourceAddress = source.Address,
            SourcePort = (ushort)source.Port,
            DestinationAddress = destination.Address,
            DestinationPort = (ushort)destination.Port,
            Payload = payload,
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }
}
