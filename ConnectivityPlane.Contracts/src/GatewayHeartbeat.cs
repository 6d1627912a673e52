using System.Collections.Immutable;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Gateway heartbeat message.
/// </summary>
public sealed record GatewayHeartbeat
{
    /// <summary>
    /// Gateway ID.
    /// </summary>
    public required Guid GatewayId { get; init; }

    /// <summary>
    /// Current candidates.
    /// </summary>
    public required ImmutableArray<IceCandidate> Candidates { get; init; }

    /// <summary>
    /// Current active connections.
    /// </summary>
    public required int ActiveConnections { get; init; }

    /// <summary>
    /// Maximum allowed connections.
    /// </summary>
    public required int MaxConnections { get; init; }

    /// <summary>
    /// Gateway health metrics.
    /// </summary>
    public GatewayHealthMetrics? Metrics { get; init; }

    /// <summary>
    /// Heartbeat timestamp.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
}

/// <summary>
/// Gateway health metrics for heartbeat.
/// </summary>
public sealed record GatewayHealthMetrics
{
    /// <summary>
    /// CPU usage percentage (0-100).
    /// </summary>
    public float CpuPercent { get; init; }

    /// <summary>
    /// Memory usage percentage (0-100).
    /// </summary>
    public float MemoryPercent { get; init; }

    /// <summary>
    /// Network bytes sent per second.
    /// </summary>
    public long NetworkBytesSentPerSec { get; init; }

    /// <summary>
    /// Network bytes received per second.
    /// </summary>
    public long NetworkBytesReceivedPerSec { get; init; }

    /// <summary>
    /// Uptime.
    /// </summary>
    public TimeSpan Uptime { get; init; }
}
