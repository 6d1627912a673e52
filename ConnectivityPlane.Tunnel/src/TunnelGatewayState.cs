namespace ConnectivityPlane.Tunnel;

/// <summary>
/// Gateway connection state.
/// </summary>
public enum TunnelGatewayState
{
    /// <summary>
    /// Listening is the zero value and so the default state.
    /// </summary>
    Listening,
    Handshaking,
    Established,
    Closed
}
