using ConnectivityPlane.SmartSdrCompat.Client;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Creates the <see cref="GatewayTcpBridge"/> of a session.
/// </summary>
public interface IGatewayTcpBridgeFactory
{
    GatewayTcpBridge CreateBridge(Guid sessionId, Guid leaseId, ITcpTunnelChannel channel);
}
