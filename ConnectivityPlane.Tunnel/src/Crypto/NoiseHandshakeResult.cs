namespace ConnectivityPlane.Tunnel.Crypto;

/// <summary>
/// Result of a Noise handshake operation.
/// </summary>
public sealed record NoiseHandshakeResult
{
    /// <summary>
    /// Whether the handshake step succeeded.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>
    /// Message to send to the peer (if any).
    /// </summary>
    public byte[]? MessageToSend { get; init; }

    /// <summary>
    /// Decrypted payload received (if any).
    /// </summary>
    public byte[]? DecryptedPayload { get; init; }

    /// <summary>
    /// Error message if failed.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Cipher state for sending (if the handshake completed).
    /// </summary>
    public ICipherState? SendCipher { get; init; }

    /// <summary>
    /// Cipher state for receiving (if the handshake completed).
    /// </summary>
    public ICipherState? ReceiveCipher { get; init; }

    /// <summary>
    /// Create a failed result.
    /// </summary>
    public static NoiseHandshakeResult Failed(string error) => new()
    {
        Success = false,
        Error = error
    };
}
