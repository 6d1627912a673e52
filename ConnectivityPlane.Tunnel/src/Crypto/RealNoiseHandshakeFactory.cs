/*
 * Hands out fresh initiator or responder handshakes, so callers depend only on the interface
 * types.
 */
namespace ConnectivityPlane.Tunnel.Crypto;

/// Factory for creating RealNoiseHandshake instances
public sealed class RealNoiseHandshakeFactory : INoiseHandshakeFactory
{
    public INoiseHandshake CreateInitiator() => RealNoiseHandshake.CreateInitiator();
    public INoiseHandshake CreateResponder() => RealNoiseHandshake.CreateResponder();
}
