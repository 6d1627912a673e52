using System.Collections.Immutable;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Request from Agent Host to connect to a radio station.
/// Broker validates user entitlement and station availability.
/// </summary>
public sealed record ConnectTicketRequest
{
    /// <summary>
    /// The authenticated user ID (from JWT).
    /// </summary>
    public required Guid UserId { get; init; }

    /// <summary>
    /// The target station ID.
    /// </summary>
    public required Guid StationId { get; init; }

    /// <summary>
    /// Existing lease ID for reconnection scenarios.
    /// </summary>
    public Guid? LeaseId { get; init; }

    /// <summary>
    /// Radio serial number for LAN service discovery validation.
    /// </summary>
    public string? RadioSerial { get; init; }

    /// <summary>
    /// IP address of the radio as reported by the client.
    /// </summary>
    public string? RadioIpAddress { get; init; }

    /// <summary>
    /// Requested connection permissions.
    /// </summary>
    public required ConnectionPermissions RequestedPermissions { get; init; }

    /// <summary>
    /// ICE candidates gathered by the client (for TURN selection).
    /// </summary>
    public ImmutableArray<IceCandidate> ClientCandidates { get; init; } 
        = ImmutableArray<IceCandidate>.Empty;

    /// <summary>
    /// ICE credentials of the client.
    /// </summary>
    public IceCredentials? ClientCredentials { get; init; }
}

/// <summary>
/// Permissions granted for a radio connection session.
/// </summary>
public sealed record ConnectionPermissions
{
    /// <summary>
    /// Whether transmit is permitted.
    /// </summary>
    public required bool TxAllowed { get; init; }

    /// <summary>
    /// Maximum power in watts (0 = receive-only).
    /// </summary>
    public required int MaxPowerWatts { get; init; }

    /// <summary>
    /// Allowed frequency bands (e.g., "20m", "40m"). Empty = all.
    /// </summary>
    public ImmutableArray<string> AllowedBands { get; init; } 
        = ImmutableArray<string>.Empty;

    /// <summary>
    /// Allowed operating modes (e.g., "CW", "SSB"). Empty = all.
    /// </summary>
    public ImmutableArray<string> AllowedModes { get; init; } 
        = ImmutableArray<string>.Empty;

    /// <summary>
    /// Maximum session duration.
    /// </summary>
    public TimeSpan? MaxSessionDuration { get; init; }

    /// <summary>
    /// Full permissions (receive + transmit).
    /// </summary>
    public static ConnectionPermissions Full => new()
    {
        TxAllowed = true,
        MaxPowerWatts = 1500
    };

    /// <summary>
    /// Receive-only permissions.
    /// </summary>
    public static ConnectionPermissions ReceiveOnly => new()
    {
        TxAllowed = false,
        MaxPowerWatts = 0
    };
}

/// <summary>
/// Response from Broker to Agent Host after validation.
/// </summary>
public sealed record ConnectTicketResult
{
    /// <summary>
    /// Whether the ticket was granted.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>
    /// Reason code of the outcome.
    /// </summary>
    public required int ReasonCode { get; init; }

    /// <summary>
    /// Human-readable message.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// The issued ticket (null if failed).
    /// </summary>
    public ConnectTicket? Ticket { get; init; }

    /// <summary>
    /// Gateway's ICE candidates for P2P connectivity.
    /// </summary>
    public CandidateExchange? GatewayCandidates { get; init; }

    /// <summary>
    /// Creates a success result.
    /// </summary>
    public static ConnectTicketResult Succeeded(
        ConnectTicket ticket,
        CandidateExchange candidates) => new()
    {
        Success = true,
        ReasonCode = ReasonCodes.Ticket.Issued,
        Message = ReasonCodes.GetUserMessage(ReasonCodes.Ticket.Issued),
        Ticket = ticket,
        GatewayCandidates = candidates
    };

    /// <summary>
    /// Creates a failure result.
    /// </summary>
    public static ConnectTicketResult Failed(int reasonCode) => new()
    {
        Success = false,
        ReasonCode = reasonCode,
        Message = ReasonCodes.GetUserMessage(reasonCode)
    };
}

/// <summary>
/// Connection ticket authorizing a session between Agent and Gateway.
/// Short-lived, signed by Broker.
/// </summary>
public sealed record ConnectTicket
{
    /// <summary>
    /// Unique ticket identifier.
    /// </summary>
    public required Guid TicketId { get; init; }

    /// <summary>
    /// User ID the ticket is issued to.
    /// </summary>
    public required Guid UserId { get; init; }

    /// <summary>
    /// Target station ID.
    /// </summary>
    public required Guid StationId { get; init; }

    /// <summary>
    /// Target gateway ID.
    /// </summary>
    public required Guid GatewayId { get; init; }

    /// <summary>
    /// Lease ID if this is a re-attach.
    /// </summary>
    public Guid? LeaseId { get; init; }

    /// <summary>
    /// Radio serial number for LAN discovery validation.
    /// </summary>
    public string? RadioSerial { get; init; }

    /// <summary>
    /// IP address of the radio as reported by the client.
    /// </summary>
    public string? RadioIpAddress { get; init; }

    /// <summary>
    /// Granted permissions.
    /// </summary>
    public required ConnectionPermissions Permissions { get; init; }

    /// <summary>
    /// When the ticket was issued.
    /// </summary>
    public required DateTimeOffset IssuedAt { get; init; }

    /// <summary>
    /// When the ticket expires.
    /// </summary>
    public required DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// Unique nonce for replay prevention.
    /// </summary>
    public required string Nonce { get; init; }

    /// <summary>
    /// Ticket signature. Broker signs this.
    /// </summary>
    public required string Signature { get; init; }

    /// <summary>
    /// DAX channel number for parallel operation.
    /// </summary>
    public int? DaxChannel { get; init; }

    /// <summary>
    /// Session mode: "PTT" (push-to-talk) or "VOX" (voice-activated).
    /// </summary>
    public string? SessionMode { get; init; }

    /// <summary>
    /// Whether this is a re-attach to existing session.
    /// </summary>
    public bool IsReattach => LeaseId.HasValue;

    /// <summary>
    /// Whether the ticket has expired.
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow > ExpiresAt;

    /// <summary>
    /// Time remaining until expiry.
    /// </summary>
    public TimeSpan TimeRemaining => 
        IsExpired ? TimeSpan.Zero : ExpiresAt - DateTimeOffset.UtcNow;
}
