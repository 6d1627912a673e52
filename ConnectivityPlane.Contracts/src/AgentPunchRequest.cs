using System.Diagnostics.CodeAnalysis;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Request to punch a client endpoint from a specific Agent session.
/// Payload of <see cref="ProtocolMessageTypes.AgentPunchRequest"/>.
/// </summary>
public sealed record AgentPunchRequest
{
    /// <summary>Session UUID on the Agent.</summary>
    public required Guid SessionId { get; init; }

    /// <summary>Client's public endpoint in "ip:port" format.</summary>
    public required string ClientEndpoint { get; init; }

    /// <summary>Duration in milliseconds to spray punch probes.</summary>
    public int DurationMs { get; init; } = 5000;
}
