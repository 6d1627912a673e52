using System;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Reusable record for tracking UDP port binding per session.
/// Critical fields for RPC negotiation: SessionId (required by coordinator),
/// ClientRequestedPort (from gateway command), ServerAllocatedPort (server-assigned).
/// </summary>
public sealed record UdpPortAllocation
{
    /// <summary>
    /// Session identifier for RPC-based correlation.
    /// </summary>
    public required Guid SessionId { get; init; }

    /// <summary>
    /// Port requested by client from gateway (e.g., 50000).
    /// </summary>
    public required int ClientRequestedPort { get; init; }

    /// <summary>
    /// Port allocated by coordinator (may differ from requested).
    /// </summary>
    public required int ServerAllocatedPort { get; init; }

    /// <summary>
    /// Timestamp when port was allocated (UTC).
    /// </summary>
    public required DateTimeOffset AllocatedAt { get; init; }

    /// <summary>
    /// Timestamp when port was released (UTC). Null if still active.
    /// </summary>
    public DateTimeOffset? ReleasedAt { get; init; }

    /// <summary>
    /// True if port is still active (not released).
    /// </summary>
    public bool IsActive => ReleasedAt == null;
}
