using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Liveness heartbeat with current endpoint candidates.
/// Payload of <see cref="ProtocolMessageTypes.AgentHeartbeat"/>.
/// </summary>
public sealed record AgentHeartbeatMessage
{
    /// <summary>Current observed endpoint candidates.</summary>
    public ImmutableArray<AgentEndpoint> Candidates { get; init; } = [];

    /// <summary>Number of active media sessions on this Agent.</summary>
    public int ActiveSessions { get; init; }
}
