namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// Direction of channel traffic flow.
/// </summary>
public enum ChannelDirection : byte
{
    /// <summary>
    /// Zero, the default value, means traffic flows both ways.
    /// </summary>
    Bidirectional = 0,
    ClientToGateway = 1,
    GatewayToClient = 2
}
