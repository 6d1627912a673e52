namespace ConnectivityPlane.Contracts;

/// <summary>
/// Direction marker for datagram flow.
/// </summary>
public enum UdpDirection : byte
{
    /// <summary>
    /// Uplink: Client -> Gateway
    /// </summary>
    ClientToGateway = 0x01,

    /// <summary>
    /// Downlink: Gateway -> Client
    /// </summary>
    GatewayToClient = 0x02
}
