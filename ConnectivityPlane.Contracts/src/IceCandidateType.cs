namespace ConnectivityPlane.Contracts;

/// <summary>
/// ICE candidate type per RFC 5245.
/// </summary>
public enum IceCandidateType
{
    /// <summary>
    /// Host candidate — directly reachable address (LAN, VPN).
    /// Lowest latency, highest priority.
    /// </summary>
    Host,

    /// <summary>
    /// Server-reflexive candidate — public IP:port discovered via STUN.
    /// Medium latency, enables NAT traversal.
    /// </summary>
    ServerReflexive,

    /// <summary>
    /// Relay candidate — TURN server bridge.
    /// Highest latency, highest reliability, highest cost.
    /// Lowest priority when TURN infrastructure unavailable.
    /// </summary>
    Relay
}
