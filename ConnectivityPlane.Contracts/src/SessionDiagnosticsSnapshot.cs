using System.Text.Json;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Comprehensive diagnostics bundle for exporting session state, recent events, and derived reason codes.
/// </summary>
public sealed class SessionDiagnosticsSnapshot
{
    /// <summary>
    /// Unique identifier for this diagnostics export.
    /// </summary>
    public Guid SnapshotId { get; init; } = Guid.CreateVersion7();

    /// <summary>
    /// Timestamp when snapshot was captured (UTC).
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Session identifier.
    /// </summary>
    public required Guid SessionId { get; init; }

    /// <summary>
    /// Lease identifier.
    /// </summary>
    public required Guid LeaseId { get; init; }

    /// <summary>
    /// Station identifier.
    /// </summary>
    public Guid? StationId { get; init; }

    /// <summary>
    /// Session duration.
    /// </summary>
    public TimeSpan Uptime { get; init; }

    /// <summary>
    /// Current connection state.
    /// </summary>
    public required SessionStateSnapshot State { get; init; }

    /// <summary>
    /// Per-channel statistics.
    /// </summary>
    public required IReadOnlyList<ChannelDiagnostics> Channels { get; init; }

    /// <summary>
    /// Transport-level diagnostics (QUIC, WebRTC, etc.).
    /// </summary>
    public required TransportDiagnostics Transport { get; init; }

    /// <summary>
    /// Partial failure state (if any).
    /// </summary>
    public SessionPartialFailureState PartialFailure { get; init; }

    /// <summary>
    /// TX authorization state (if applicable).
    /// </summary>
    public TxAuthorizationDiagnostics TxAuthorization { get; init; }

    /// <summary>
    /// TCP passthrough statistics.
    /// </summary>
    public TcpPassthroughStats TcpPassthrough { get; init; }

    /// <summary>
    /// Recent diagnostic events (FIFO, last N events).
    /// </summary>
    public required IReadOnlyList<DiagnosticEvent> RecentEvents { get; init; }

    /// <summary>
    /// Reason codes derived from recent events/failures.
    /// </summary>
    public required IReadOnlyList<ReasonCodeEntry> RecentReasonCodes { get; init; }

    /// <summary>
    /// Health check history.
    /// </summary>
    public required IReadOnlyList<HealthCheckResult> HealthHistory { get; init; }

    /// <summary>
    /// Client version and information.
    /// </summary>
    public required ClientDiagnostics Client { get; init; }

    /// <summary>
    /// Gateway version and status.
    /// </summary>
    public required GatewayDiagnostics Gateway { get; init; }

    /// <summary>
    /// Exports this diagnostics snapshot to JSON.
    /// </summary>
    public string ExportJson(bool pretty = true)
    {
        // A fresh options instance is built on every call. WhenWritingNull drops null members
        // entirely, so after Redacted() the StationId and gateway Location keys are absent from
        // the output. The replaced Guid values are not null, so their keys are still written.
        // Property names are camel-cased, for example "recentReasonCodes".
        var options = new JsonSerializerOptions
        {
            WriteIndented = pretty,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
        // Serializes the whole object graph, including nested diagnostics and the partial failure
        // state. Any member added to these contracts appears in exports unless it is null.
        return JsonSerializer.Serialize(this, options);
    }

    /// <summary>
    /// Creates a redacted version (no session, lease or station IDs).
    /// </summary>
    public SessionDiagnosticsSnapshot Redacted() => new()
    {
        SnapshotId = SnapshotId,
        CapturedAt = CapturedAt,
        SessionId = Guid.Empty,
        LeaseId = Guid.Empty,
        StationId = null,
        Uptime = Uptime,
        State = State,
        Channels = Channels,
        Transport = Transport.Redacted(),
        PartialFailure = PartialFailure,
        TxAuthorization = TxAuthorization?.Redacted(),
        TcpPassthrough = TcpPassthrough,
        RecentEvents = RecentEvents,
        RecentReasonCodes = RecentReasonCodes,
        HealthHistory = HealthHistory,
        Client = Client.Redacted(),
        Gateway = Gateway.Redacted(),
    };
}
