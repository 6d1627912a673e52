namespace ConnectivityPlane.Contracts;

/// <summary>
/// Transport-level diagnostics (QUIC, WebRTC, TCP).
/// </summary>
public sealed class TransportDiagnostics
{
    /// <summary>
    /// Transport type (quic, webrtc, tcp).
    /// </summary>
    public string Type { get; init; } = string.Empty;

    /// <summary>
    /// Local endpoint.
    /// </summary>
    public string LocalEndpoint { get; init; } = string.Empty;

    /// <summary>
    /// Remote endpoint.
    /// </summary>
    public string RemoteEndpoint { get; init; } = string.Empty;

    /// <summary>
    /// Current RTT estimate (ms).
    /// </summary>
    public double RttMs { get; init; }

    /// <summary>
    /// Current jitter estimate (ms).
    /// </summary>
    public double JitterMs { get; init; }

    /// <summary>
    /// Packet loss percentage (0.0 - 100.0).
    /// </summary>
    public double PacketLossPercent { get; init; }

    /// <summary>
    /// Total packets sent.
    /// </summary>
    public long TotalPacketsSent { get; init; }

    /// <summary>
    /// Total packets received.
    /// </summary>
    public long TotalPacketsReceived { get; init; }

    /// <summary>
    /// Retransmittable packets retransmitted.
    /// </summary>
    public long Retransmissions { get; init; }

    /// <summary>
    /// Packets received out of order.
    /// </summary>
    public long OutOfOrderPackets { get; init; }

    /// <summary>
    /// Congestion control window size (bytes).
    /// </summary>
    public int SendWindow { get; init; }

    /// <summary>
    /// Receive window size (bytes).
    /// </summary>
    public int ReceiveWindow { get; init; }

    /// <summary>
    /// Creates a redacted version (no specific IPs, only types).
    /// </summary>
    public TransportDiagnostics Redacted() => new()
    {
        Type = Type,
        LocalEndpoint = RedactEndpoint(LocalEndpoint),
        RemoteEndpoint = RedactEndpoint(RemoteEndpoint),
        RttMs = RttMs,
        JitterMs = JitterMs,
        PacketLossPercent = PacketLossPercent,
        TotalPacketsSent = TotalPacketsSent,
        TotalPacketsReceived = TotalPacketsReceived,
        Retransmissions = Retransmissions,
        OutOfOrderPackets = OutOfOrderPackets,
        SendWindow = SendWindow,
        ReceiveWindow = ReceiveWindow,
    };

    /// <summary>
    /// Hides the host part of an endpoint string while keeping the port where the shape allows it.
    /// The result is meant for display and export only and cannot be parsed back into an endpoint.
    /// </summary>
    private static string RedactEndpoint(string endpoint)
    {
        // Null and empty inputs are returned unchanged rather than masked. A null endpoint
        // therefore stays null and is omitted by ExportJson, while an empty one stays empty.
        if (string.IsNullOrEmpty(endpoint))
            return endpoint;

        // Splitting on ':' assumes a plain "host:port" form. The number of pieces decides whether
        // the port survives.
        var parts = endpoint.Split(':');
        // Exactly one colon keeps the port, so "gw-host:5000" becomes "[REDACTED]:5000". The port
        // text is copied as is and not validated. A trailing colon as in "gw-host:" gives
        // "[REDACTED]:".
        if (parts.Length == 2)
            return "[REDACTED]:" + parts[1];

        // Any other shape loses the port as well. A bare host with no colon, such as "gw-host",
        // becomes "[REDACTED]". Forms with several colons, including bracketed IPv6 with a port,
        // also collapse to "[REDACTED]", so their port is not kept.
        return "[REDACTED]";
    }
}

/// <summary>
/// TX authorization and monitoring diagnostics.
/// </summary>
public sealed class TxAuthorizationDiagnostics
{
    /// <summary>
    /// Authorization ID.
    /// </summary>
    public Guid AuthorizationId { get; init; }

    /// <summary>
    /// Authorization state.
    /// </summary>
    public TxAuthorizationState State { get; init; }

    /// <summary>
    /// Time remaining until expiry.
    /// </summary>
    public TimeSpan? TimeRemaining { get; init; }

    /// <summary>
    /// Number of violations recorded.
    /// </summary>
    public int ViolationCount { get; init; }

    /// <summary>
    /// TX packets sent.
    /// </summary>
    public long TxPacketsSent { get; init; }

    /// <summary>
    /// TX packets blocked (not authorized).
    /// </summary>
    public long TxPacketsBlocked { get; init; }

    /// <summary>
    /// Whether currently transmitting.
    /// </summary>
    public bool IsTransmitting { get; init; }

    /// <summary>
    /// Current band/frequency.
    /// </summary>
    public string CurrentBand { get; init; }

    /// <summary>
    /// Current mode (CW, USB, etc.).
    /// </summary>
    public string CurrentMode { get; init; }

    /// <summary>
    /// Creates a redacted version (no authorization ID).
    /// </summary>
    public TxAuthorizationDiagnostics Redacted() => new()
    {
        AuthorizationId = Guid.Empty,
        State = State,
        TimeRemaining = TimeRemaining,
        ViolationCount = ViolationCount,
        TxPacketsSent = TxPacketsSent,
        TxPacketsBlocked = TxPacketsBlocked,
        IsTransmitting = IsTransmitting,
        CurrentBand = CurrentBand,
        CurrentMode = CurrentMode,
    };
}

/// <summary>
/// Generic diagnostic event.
/// </summary>
public sealed class DiagnosticEvent
{
    /// <summary>
    /// Event type (CapabilityChanged, ReasonCode, Warning, Error, etc.).
    /// </summary>
    public string EventType { get; init; } = string.Empty;

    /// <summary>
    /// Event timestamp (UTC).
    /// </summary>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// Event detail/message.
    /// </summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// Associated reason code (6000-6499 range).
    /// </summary>
    public int? ReasonCode { get; init; }

    /// <summary>
    /// Event severity/level (Debug, Info, Warn, Error, Fatal).
    /// </summary>
    public string Severity { get; init; } = "Info";
}

/// <summary>
/// Reason code entry for a specific failure type with accumulation count.
/// </summary>
public sealed class ReasonCodeEntry
{
    /// <summary>
    /// Reason code (6000-6499).
    /// </summary>
    public int Code { get; init; }

    /// <summary>
    /// Human-readable message.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Count of occurrences.
    /// </summary>
    public int Count { get; init; }

    /// <summary>
    /// First seen timestamp.
    /// </summary>
    public DateTimeOffset FirstSeen { get; init; }

    /// <summary>
    /// Last seen timestamp.
    /// </summary>
    public DateTimeOffset LastSeen { get; init; }
}

/// <summary>
/// Result of a health check.
/// </summary>
public sealed class HealthCheckResult
{
    /// <summary>
    /// Timestamp of check.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// Overall health status.
    /// </summary>
    public bool Healthy { get; init; }

    /// <summary>
    /// RTT measurement (ms).
    /// </summary>
    public double RttMs { get; init; }

    /// <summary>
    /// Failed subsystems (if any).
    /// </summary>
    public IReadOnlyList<string> FailedSubsystems { get; init; }
}

/// <summary>
/// Client software version and metadata.
/// </summary>
public sealed class ClientDiagnostics
{
    /// <summary>
    /// Client version (semantic version string).
    /// </summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// Operating system.
    /// </summary>
    public string OS { get; init; } = string.Empty;

    /// <summary>
    /// Client type (android, ios, windows, web, desktop_bridge).
    /// </summary>
    public string ClientType { get; init; } = string.Empty;

    /// <summary>
    /// Connected timestamp.
    /// </summary>
    public DateTimeOffset ConnectedAt { get; init; }

    /// <summary>
    /// Client user-agent (for diagnostics).
    /// </summary>
    public string UserAgent { get; init; }

    /// <summary>
    /// Callsign (if authenticated; used for redaction).
    /// </summary>
    public string Callsign { get; init; }

    /// <summary>
    /// Creates a redacted version (callsign masked after its first character).
    /// </summary>
    public ClientDiagnostics Redacted() => new()
    {
        Version = Version,
        OS = OS,
        ClientType = ClientType,
        ConnectedAt = ConnectedAt,
        UserAgent = UserAgent,
        Callsign = !string.IsNullOrEmpty(Callsign) ? $"{Callsign[0]}***" : Callsign,
    };
}

/// <summary>
/// Gateway software version and metadata.
/// </summary>
public sealed class GatewayDiagnostics
{
    /// <summary>
    /// Gateway version (semantic version string).
    /// </summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// Uptime since startup.
    /// </summary>
    public TimeSpan Uptime { get; init; }

    /// <summary>
    /// Active sessions count.
    /// </summary>
    public int ActiveSessions { get; init; }

    /// <summary>
    /// Radio status.
    /// </summary>
    public string RadioStatus { get; init; } = string.Empty;

    /// <summary>
    /// Radio model (if connected).
    /// </summary>
    public string RadioModel { get; init; }

    /// <summary>
    /// Gateway location.
    /// </summary>
    public string Location { get; init; }

    /// <summary>
    /// Creates a redacted version (no location).
    /// </summary>
    public GatewayDiagnostics Redacted() => new()
    {
        Version = Version,
        Uptime = Uptime,
        ActiveSessions = ActiveSessions,
        RadioStatus = RadioStatus,
        RadioModel = RadioModel,
        Location = null,
    };
}

/// <summary>
/// Factory extensions for diagnostics.
/// </summary>
public static class DiagnosticsFactory
{
    /// <summary>
    /// Maximum number of diagnostic events to retain (FIFO).
    /// </summary>
    public const int MaxEvents = 50;

    /// <summary>
    /// Maximum number of reason code entries to retain.
    /// </summary>
    public const int MaxReasonCodes = 20;

    /// <summary>
    /// Maximum number of health checks to retain.
    /// </summary>
    public const int MaxHealthHistory = 30;

    /// <summary>
    /// Creates a reason code entry from a failure.
    /// </summary>
    public static ReasonCodeEntry CreateReasonCodeEntry(int code, int count, DateTimeOffset firstSeen, DateTimeOffset lastSeen) =>
        new()
        {
            Code = code,
            Message = ReasonCodes.GetUserMessage(code),
            Count = count,
            FirstSeen = firstSeen,
            LastSeen = lastSeen,
        };
}
