namespace ConnectivityPlane.Tunnel.Crypto;

/// <summary>
/// State of a Noise handshake.
/// </summary>
public enum NoiseHandshakeState
{
    /// <summary>
    /// Only in this state can InitiateHandshake or RespondToHandshake begin.
    /// </summary>
    Initial,
    InProgress,
    Complete,
    Failed
}
