using System.Buffers.Binary;

namespace ConnectivityPlane.Tunnel.Messages;

/// <summary>
/// Payload for ClientHello message containing ticket and Noise message 1.
/// </summary>
public sealed record ClientHelloPayload
{
    /// <summary>
    /// Connect ticket bytes for authentication.
    /// </summary>
    public required byte[] Ticket { get; init; }

    /// <summary>
    /// Noise IK message 1 bytes.
    /// </summary>
    public required byte[] NoiseMessage { get; init; }

    /// <summary>
    /// Serialize to wire format.
    /// </summary>
    public byte[] ToBytes()
    {
        // Layout is a 2-byte big-endian ticket length, the ticket, then the Noise message filling
        // the rest. A 100-byte ticket and a 48-byte message give 150 bytes.
        var result = new byte[2 + Ticket.Length + NoiseMessage.Length];
        BinaryPrimitives.WriteUInt16BigEndian(result, (ushort)Ticket.Length);
        Ticket.CopyTo(result.AsSpan(2));
        NoiseMessage.CopyTo(result.AsSpan(2 + Ticket.Length));
        return result;
    }

    /// <summary>
    /// Parse from wire format.
    /// </summary>
    public static ClientHelloPayload Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2)
            throw new ArgumentException("Data too short for ClientHello", nameof(data));

        // The Noise message takes every byte after the ticket and may be empty. The length sum
        // cannot overflow because the ticket length is at most 65535.
        var ticketLength = BinaryPrimitives.ReadUInt16BigEndian(data);
        if (data.Length < 2 + ticketLength)
            throw new ArgumentException("Data too short for ticket", nameof(data));

        return new ClientHelloPayload
        {
            Ticket = data.Slice(2, ticketLength).ToArray(),
            NoiseMessage = data[(2 + ticketLength)..].ToArray()
        };
    }

    /// <summary>
    /// Try to parse from wire format.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out ClientHelloPayload? payload)
    {
        if (data.Length < 2)
        {
            payload = null;
            return false;
        }

        // Same checks as Parse, but it reports failure instead of throwing.
        var ticketLength = BinaryPrimitives.ReadUInt16BigEndian(data);
        if (data.Length < 2 + ticketLength)
        {
            payload = null;
            return false;
        }

        payload = new ClientHelloPayload
        {
            Ticket = data.Slice(2, ticketLength).ToArray(),
            NoiseMessage = data[(2 + ticketLength)..].ToArray()
        };
        return true;
    }
}
