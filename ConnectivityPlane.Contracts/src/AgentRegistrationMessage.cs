using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Represents a single endpoint candidate reported by a Connectivity Agent.
/// </summary>
public sealed record AgentEndpoint
{
    /// <summary>IP address or hostname of the candidate endpoint.</summary>
    public required string Address { get; init; }

    /// <summary>UDP or TCP port number.</summary>
    public required ushort Port { get; init; }

    /// <summary>Transport protocol ("udp" or "tcp").</summary>
    public required string Transport { get; init; }
}

/// <summary>
/// Initial registration message sent by a Connectivity Agent.
/// Payload of <see cref="ProtocolMessageTypes.AgentRegistration"/>.
/// </summary>
public sealed record AgentRegistrationMessage
{
    /// <summary>Agent&apos;s Noise X25519 public key (Base64).</summary>
    public required string NoisePublicKeyBase64 { get; init; }

    /// <summary>Agent software version string.</summary>
    public required string AgentVersion { get; init; }

    /// <summary>Observed endpoint candidates.</summary>
    public ImmutableArray<AgentEndpoint> Candidates { get; init; } = [];
}
