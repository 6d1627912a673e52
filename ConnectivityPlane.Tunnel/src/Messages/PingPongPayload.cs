using System.Buffers.Binary;

namespace ConnectivityPlane.Tunnel.Messages;

/// <summary>
/// Payload for Ping/Pong messages for RTT measurement.
/// </summary>
public sealed record PingPongPayload
{
    /// <summary>
    /// Timestamp when sent (Unix epoch milliseconds).
    /// </summary>
    public required long TimestampMs { get; init; }

    /// <summary>
    /// Create a payload with the current time.
    /// </summary>
    public static PingPongPayload Now()
    {
        return new PingPongPayload
        {
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// Calculate RTT from when this was sent to now.
    /// </summary>
    public TimeSpan GetRoundTripTime()
    {
        // This uses this host's clock, so the result is a round-trip time only when TimestampMs
        // was stamped by the same clock. A backward clock step makes it negative.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return TimeSpan.FromMilliseconds(now - TimestampMs);
    }

    /// <summary>
    /// Serialize to wire format.
    /// </summary>
    public byte[] ToBytes()
    {
        // 8 bytes, big-endian, signed milliseconds since the Unix epoch.
        var result = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(result, TimestampMs);
        return result;
    }

    /// <summary>
    /// Parse from wire format.
    /// </summary>
    public static PingPongPayload Parse(ReadOnlySpan<byte> data)
    {
        // Bytes past the first 8 are ignored.
        if (data.Length < 8)
            throw new ArgumentException("Data too short for PingPong", nameof(data));

        return new PingPongPayload
        {
            TimestampMs = BinaryPrimitives.ReadInt64BigEndian(data)
        };
    }

    /// <summary>
    /// Try to parse from wire format.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out PingPongPayload? payload)
    {
        if (data.Length < 8)
        {
            payload = null;
            return false;
        }

        payload = new PingPongPayload
        {
            TimestampMs = BinaryPrimitives.ReadInt64BigEndian(data)
        };
        return true;
    }
}
