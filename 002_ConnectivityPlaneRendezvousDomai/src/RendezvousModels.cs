namespace ConnectivityPlane.Rendezvous.Domain;

/// <summary>
/// Gateway registration and status.
/// </summary>
public sealed class GatewayRegistration
{
    public required Guid GatewayId { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// Copied into ConnectTicket.GatewayCertificateFingerprint when a ticket names this gateway.
    /// </summary>
    public required string CertificateFingerprint { get; set; }
    public string? Address { get; set; }
    public int Port { get; set; }
    /// <summary>
    /// New registrations start Online and default their timestamps to UTC creation time.
    /// </summary>
    public GatewayStatus Status { get; set; } = GatewayStatus.Online;
    public DateTime RegisteredAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Gateway health depends on this timestamp, which starts at registration time so a new gateway
    /// is not stale right away.
    /// </summary>
    public DateTime LastHeartbeat { get; set; } = DateTime.UtcNow;
    public Dictionary<string, string> Metadata { get; set; } = new();
}

public enum GatewayStatus
{
    Online,
    Stale,
    Offline,
    Revoked
}

/// <summary>
/// User + station + gateway combination ready for rendezvous.
/// </summary>
public sealed class ConnectTicket
{
    public required Guid TicketId { get; set; }
    public required Guid UserId { get; set; }
    public required Guid StationId { get; set; }
    public required Guid GatewayId { get; set; }
    /// <summary>
    /// Held as an opaque string; its format is not parsed here.
    /// </summary>
    public required string OpaqueTicket { get; set; }
    public string? GatewayCertificateFingerprint { get; set; }
    public DateTime IssuedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Has no default, so it stays DateTime.MinValue unless the issuer sets it.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
    public HashSet<string> GrantedPermissions { get; set; } = [];
}

/// <summary>
/// Rendezvous session state.
/// </summary>
public sealed class RendezvousSession
{
    public required Guid SessionId { get; set; }
    public required Guid TicketId { get; set; }
    public required Guid UserId { get; set; }
    public required Guid StationId { get; set; }
    public required Guid GatewayId { get; set; }

    /// <summary>
    /// Sessions start Pending; Failed and Ended are the states a session finishes in.
    /// </summary>
    public RendezvousState State { get; set; } = RendezvousState.Pending;
    public List<CandidateSummary> ClientCandidates { get; set; } = [];
    public List<CandidateSummary> GatewayCandidates { get; set; } = [];

    public bool IsReattach { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ConnectedAt { get; set; }
    /// <summary>
    /// Has no default, so it stays DateTime.MinValue unless set at creation.
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Both stay null until the session connects.
    /// </summary>
    public ConnectionPath? SelectedPath { get; set; }
    public Guid? TunnelId { get; set; }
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
