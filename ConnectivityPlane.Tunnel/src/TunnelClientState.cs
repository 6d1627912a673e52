namespace ConnectivityPlane.Tunnel;

/// <summary>
/// Represents the client connection state.
/// </summary>
public enum TunnelClientState
{
    /// <summary>
    /// Idle is the zero value, so an unset state reads as Idle.
    /// </summary>
    Idle,
    Negotiating,
    Dialing,
    Handshaking,
    Established,
    Closing,
    Closed
}
