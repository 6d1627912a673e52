namespace ConnectivityPlane.Contracts;

/// <summary>
/// TCP connection statistics.
/// </summary>
public readonly record struct TcpConnectionStats(
    long BytesSent,
    long BytesReceived,
    DateTimeOffset ConnectedAt,
    DateTimeOffset? LastActivityAt,
    int PacketsSent,
    int PacketsReceived);

/// <summary>
/// Authorization result for TX operations.
/// </summary>
public readonly record struct TxValidationResult(
    bool IsValid,
    int ReasonCode,
    string? Detail)
{
    /// <summary>Create valid result.</summary>
    public static TxValidationResult Valid() => new(true, 0, null);

    /// <summary>Create invalid result with reason.</summary>
    public static TxValidationResult Invalid(int reasonCode, string detail) =>
        new(false, reasonCode, detail);
}

/// <summary>
/// Validation result for TCP passthrough requests.
/// </summary>
public readonly record struct TcpValidationResult(
    bool IsValid,
    int ReasonCode,
    string? Detail)
{
    /// <summary>Create valid result.</summary>
    public static TcpValidationResult Valid() => new(true, 0, null);

    /// <summary>Create invalid result with reason.</summary>
    public static TcpValidationResult Invalid(int reasonCode, string detail) =>
        new(false, reasonCode, detail);
}

/// <summary>
/// TCP passthrough statistics.
/// </summary>
public sealed class TcpPassthroughStats
{
    /// <summary>Session ID.</summary>
    public Guid SessionId { get; init; }

    /// <summary>Current active connections.</summary>
    public int ActiveConnections { get; set; }

    /// <summary>Total connections since start.</summary>
    public int TotalConnections { get; set; }

    /// <summary>Connections rejected due to limits.</summary>
    public int RejectedConnections { get; set; }

    /// <summary>Total bytes sent to server.</summary>
    public long TotalBytesSent { get; set; }

    /// <summary>Total bytes received from server.</summary>
    public long TotalBytesReceived { get; set; }

    /// <summary>Idle timeout count.</summary>
    public int IdleTimeoutCount { get; set; }

    /// <summary>Byte limit exceeded count.</summary>
    public int ByteLimitCount { get; set; }

    /// <summary>Create snapshot of current stats.</summary>
    public TcpPassthroughStats Snapshot() => new()
    {
        SessionId = SessionId,
        ActiveConnections = ActiveConnections,
        TotalConnections = TotalConnections,
        RejectedConnections = RejectedConnections,
        TotalBytesSent = TotalBytesSent,
        TotalBytesReceived = TotalBytesReceived,
        IdleTimeoutCount = IdleTimeoutCount,
        ByteLimitCount = ByteLimitCount
    };
}

/// <summary>
/// Authorization and gating policy for TCP passthrough.
/// </summary>
public sealed class TcpGatingPolicy
{
    /// <summary>
    /// Held as a reference, so changes to the config object made elsewhere are seen by the next
    /// Validate call.
    /// </summary>
    private FlexTcpConfig _config;
    /// <summary>
    /// The same stats instance the caller updates; Validate only reads it, so counts must be kept
    /// current by whoever owns the connections.
    /// </summary>
    private TcpPassthroughStats _stats;

    public TcpGatingPolicy(FlexTcpConfig config, TcpPassthroughStats stats)
    {
        _config = config;
        _stats = stats;
    }

    /// <summary>Validate a TCP connection request.</summary>
    public TcpValidationResult Validate(
        TcpPassthroughPolicy? policy,
        int port,
        bool leaseActive)
    {
        // Check if TCP is globally enabled
        if (!_config.Enabled)
        {
            // The global switch is checked first, so a disabled service reports 6465 even when the
            // session has no policy at all.
            return TcpValidationResult.Invalid(ReasonCodes.FlexTcp.Disabled, "TCP passthrough is disabled");
        }

        // Check policy exists
        if (policy is null)
        {
            return TcpValidationResult.Invalid(ReasonCodes.FlexTcp.NotAllowed, "No TCP policy for session");
        }

        // Check policy is valid
        if (!policy.IsValid)
        {
            // Policy validity is checked before any per-request limit, so an invalid policy always
            // wins over port or quota reasons.
            return TcpValidationResult.Invalid(ReasonCodes.FlexTcp.PolicyRejected, "TCP policy not valid");
        }

        // Check port allowed
        var allowedPorts = policy.AllowedPorts ?? _config.AllowedPorts;
        // A policy port list, when set, fully replaces the config list rather than adding to it.
        // An empty policy list therefore rejects every port.
        if (!allowedPorts.Contains(port))
        {
            return TcpValidationResult.Invalid(ReasonCodes.FlexTcp.PortNotAllowed, $"Port {port} not in allowed list");
        }

        // Check lease
        if (_config.RequireLeaseActive && !leaseActive)
        {
            // Lease is checked only when the config demands it; with RequireLeaseActive false, an
            // inactive lease passes.
            return TcpValidationResult.Invalid(ReasonCodes.Control.LeaseExpired, "Lease not active");
        }

        // Check concurrent limit
        var maxConnections = policy.MaxConnections ?? _config.MaxConcurrentConnections;
        // The check uses >=, so the request that would open connection number maxConnections+1 is
        // refused. With a limit of 4 and 4 active, the fifth is rejected. A limit of 0 rejects
        // everything.
        if (_stats.ActiveConnections >= maxConnections)
        {
            return TcpValidationResult.Invalid(ReasonCodes.FlexTcp.ConnectionLimitExceeded, $"Maximum connections ({maxConnections}) exceeded");
        }

        // Check byte limit
        var maxBytes = policy.MaxBytes ?? _config.MaxBytesPerSession;
        // The limit counts both directions together. With MaxBytes 1000, 600 sent and 400 received
        // already reach the limit, so no new connection is allowed. The check only gates new
        // connections and does not stop traffic on open ones.
        if (_stats.TotalBytesSent + _stats.TotalBytesReceived >= maxBytes)
        {
            return TcpValidationResult.Invalid(ReasonCodes.FlexTcp.ByteLimitExceeded, "Session byte limit exceeded");
        }

        return TcpValidationResult.Valid();
    }
}

/// <summary>
/// Billing event for TCP passthrough activity.
/// </summary>
public sealed class TcpBillingEvent
{
    /// <summary>Event type.</summary>
    public required TcpBillingEventType EventType { get; init; }

    /// <summary>Session ID.</summary>
    public required Guid SessionId { get; init; }

    /// <summary>Lease ID.</summary>
    public required Guid LeaseId { get; init; }

    /// <summary>Connection ID (if applicable).</summary>
    public Guid? ConnectionId { get; init; }

    /// <summary>Port number (if applicable).</summary>
    public int? Port { get; init; }

    /// <summary>Event timestamp (UTC).</summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Connection statistics (for close/limit events).</summary>
    public TcpPassthroughStats? Stats { get; init; }

    /// <summary>Reason code (for rejection events).</summary>
    public int? ReasonCode { get; init; }

    /// <summary>Sequence number for ordering.</summary>
    public long SequenceNumber { get; init; }
}
