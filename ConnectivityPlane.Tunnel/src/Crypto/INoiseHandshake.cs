namespace ConnectivityPlane.Tunnel.Crypto;

/// <summary>
/// Interface for Noise protocol handshake implementations.
/// </summary>
public interface INoiseHandshake : IDisposable
{
    /// <summary>
    /// Gets the current handshake state.
    /// </summary>
    NoiseHandshakeState State { get; }
    
    /// <summary>
    /// Initiates a handshake (call from client side).
    /// </summary>
    NoiseHandshakeResult InitiateHandshake(byte[] remoteStaticPublicKey, byte[]? payload = null);
    
    /// <summary>
    /// Processes a message from the peer and optionally completes the handshake.
    /// </summary>
    NoiseHandshakeResult ProcessMessage(ReadOnlySpan<byte> message);
    
    /// <summary>
    /// Responds to a handshake (call from server side).
    /// </summary>
    NoiseHandshakeResult RespondToHandshake(NoiseKeyPair staticKeyPair, ReadOnlySpan<byte> firstMessage);
    
    /// <summary>
    /// Completes the handshake (for responder after sending final message).
    /// </summary>
    NoiseHandshakeResult CompleteHandshake(byte[]? payload = null);
}
