using System.Diagnostics.CodeAnalysis;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Configuration the Agent needs to run the media data-plane.
/// Payload of <see cref="ProtocolMessageTypes.AgentGatewayConfig"/>.
/// </summary>
public sealed record AgentGatewayConfig
{
    /// <summary>Public key used to verify signed tickets (Base64).</summary>
    public required string TicketSigningPublicKeyBase64 { get; init; }

    /// <summary>UDP port the media gateway listens on.</summary>
    public required int UdpListenPort { get; init; }

    /// <summary>Reflector endpoint, if any.</summary>
    public string? ReflectorEndpoint { get; init; }
}
