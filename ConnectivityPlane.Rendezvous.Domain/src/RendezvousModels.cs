namespace ConnectivityPlane.Rendezvous.Domain;

public enum GatewayStatus
{
    Online,
    Stale,
    Offline,
    Revoked
}

public enum RendezvousState
{
    Pending,
    Connecting,
    Connected,
    Failed,
    Ended
}

/// <summary>
/// Safe candidate summary for logging (excludes raw addresses and secrets).
/// </summary>
public sealed class CandidateSummary
{
    public required string CandidateType { get; set; }  // "host", "srflx", "relay"
    public required string ProtocolOrTransport { get; set; }  // "udp", "tcp"
    /// <summary>
    /// Holds a port for host candidates or a relay value for relay ones, depending on
    /// CandidateType.
    /// </summary>
    public int PortOrRelay { get; set; }
    public int Priority { get; set; }
}
