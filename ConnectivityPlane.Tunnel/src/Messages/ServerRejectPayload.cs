using System.Buffers.Binary;

namespace ConnectivityPlane.Tunnel.Messages;

/// <summary>
/// Payload for ServerReject message indicating connection refusal.
/// </summary>
public sealed record ServerRejectPayload
{
    /// <summary>
    /// Reason code for rejection.
    /// </summary>
    public required int ReasonCode { get; init; }

    /// <summary>
    /// Serialize to wire format.
    /// </summary>
    public byte[] ToBytes()
    {
        // Same 4-byte big-endian layout as ClosePayload.
        var result = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(result, ReasonCode);
        return result;
    }

    /// <summary>
    /// Parse from wire format.
    /// </summary>
    public static ServerRejectPayload Parse(ReadOnlySpan<byte> data)
    {
        // Only the first 4 bytes are read, and trailing bytes are ignored.
        if (data.Length < 4)
            throw new ArgumentException("Data too short for ServerReject", nameof(data));

        return new ServerRejectPayload
        {
            ReasonCode = BinaryPrimitives.ReadInt32BigEndian(data)
        };
    }

    /// <summary>
    /// Try to parse from wire format.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out ServerRejectPayload? payload)
    {
        // Returns false instead of throwing, leaving payload null.
        if (data.Length < 4)
        {
            payload = null;
            return false;
        }

        payload = new ServerRejectPayload
        {
            ReasonCode = BinaryPrimitives.ReadInt32BigEndian(data)
        };
        return true;
    }
}
