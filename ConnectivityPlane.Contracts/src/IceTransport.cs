namespace ConnectivityPlane.Contracts;

/// <summary>
/// Transport protocol for ICE candidate.
/// </summary>
public enum IceTransport
{
    /// <summary>
    /// UDP — fast, preferred for real-time audio transmission.
    /// </summary>
    Udp,

    /// <summary>
    /// TCP — fallback for firewalled networks.
    /// </summary>
    Tcp,

    /// <summary>
    /// TCP over TLS.
    /// </summary>
    TcpTls
}
