namespace ConnectivityPlane.Tunnel.Messages;

/// <summary>
/// Payload for ServerHello message containing Noise message 2.
/// </summary>
public sealed record ServerHelloPayload
{
    /// <summary>
    /// Noise IK message 2 bytes.
    /// </summary>
    public required byte[] NoiseMessage { get; init; }

    /// <summary>
    /// Serialize to wire format.
    /// </summary>
    public byte[] ToBytes()
    {
        // The clone means a caller writing into the returned array cannot alter this record's
        // message.
        return (byte[])NoiseMessage.Clone();
    }

    /// <summary>
    /// Parse from wire format.
    /// </summary>
    public static ServerHelloPayload Parse(ReadOnlySpan<byte> data)
    {
        // There is no prefix: the whole payload is the Noise message, and empty input yields an
        // empty message.
        return new ServerHelloPayload
        {
            NoiseMessage = data.ToArray()
        };
    }
}
