namespace ConnectivityPlane.Tunnel.Crypto;

/// <summary>
/// Factory for creating Noise handshake instances.
/// </summary>
public interface INoiseHandshakeFactory
{
    /// <summary>
    /// Initiators begin with InitiateHandshake, responders with RespondToHandshake.
    /// </summary>
    INoiseHandshake CreateInitiator();
    INoiseHandshake CreateResponder();
}
