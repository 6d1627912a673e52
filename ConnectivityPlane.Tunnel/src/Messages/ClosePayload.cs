using System.Buffers.Binary;

namespace ConnectivityPlane.Tunnel.Messages;

/// <summary>
/// Payload for Close message indicating graceful shutdown.
/// </summary>
public sealed record ClosePayload
{
    /// <summary>
    /// Reason code for the close.
    /// </summary>
    public required int ReasonCode { get; init; }

    /// <summary>
    /// Serialize to wire format.
    /// </summary>
    public byte[] ToBytes()
    {
        // The wire form is exactly 4 bytes: the reason code as a signed big-endian integer.
        var result = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(result, ReasonCode);
        return result;
    }

    /// <summary>
    /// Parse from wire format.
    /// </summary>
    public static ClosePayload Parse(ReadOnlySpan<byte> data)
    {
        // Only the first 4 bytes are read, and any trailing bytes are ignored.
        if (data.Length < 4)
            throw new ArgumentException("Data too short for Close", nameof(data));

        return new ClosePayload
        {
            ReasonCode = BinaryPrimitives.ReadInt32BigEndian(data)
        };
    }

    /// <summary>
    /// Try to parse from wire format.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out ClosePayload? payload)
    {
        // Mirrors Parse but returns false on short input, leaving payload null.
        if (data.Length < 4)
        {
            payload = null;
            return false;
        }

        payload = new ClosePayload
        {
            ReasonCode = BinaryPrimitives.ReadInt32BigEndian(data)
        };
        return true;
    }
}
