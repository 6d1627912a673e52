using System.Collections.Immutable;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Represents an ICE candidate for NAT traversal (RFC 8445).
/// </summary>
public sealed record IceCandidate
{
    /// <summary>Type of ICE candidate.</summary>
    public required IceCandidateType Type { get; init; }

    /// <summary>Transport protocol.</summary>
    public required IceTransport Transport { get; init; }

    /// <summary>IP address (IPv4 or IPv6).</summary>
    public required string Address { get; init; }

    /// <summary>Port number.</summary>
    public required ushort Port { get; init; }

    /// <summary>Priority value for candidate selection.</summary>
    public required int Priority { get; init; }

    /// <summary>Related address (for srflx and relay types).</summary>
    public string? RelatedAddress { get; init; }

    /// <summary>Related port (for srflx and relay types).</summary>
    public ushort? RelatedPort { get; init; }

    /// <summary>Foundation string for candidate pairing.</summary>
    public string? Foundation { get; init; }

    /// <summary>Optional hostname for DNS-based candidates.</summary>
    public string? Hostname { get; init; }

    /// <summary>
    /// Optional routing hint for multi-gateway dispatch.
    /// For host candidates built by <see cref="CandidateGatherer"/>, this carries
    /// the public key (Base64) of the local gateway that owns the address.
    /// When <c>null</c>, the candidate belongs to the default gateway.
    /// </summary>
    public string? GatewayPublicKeyBase64 { get; init; }

    /// <summary>
    /// Creates a host candidate for a local address.
    /// </summary>
    public static IceCandidate Host(string address, ushort port, int priority = 126)
        => new()
        {
            Type = IceCandidateType.Host,
            Transport = IceTransport.Udp,
            Address = address,
            Port = port,
            Priority = priority,
            Foundation = $"host-{address}"
        };

    /// <summary>
    /// Creates a server reflexive candidate from STUN response.
    /// </summary>
    public static IceCandidate ServerReflexive(
        string publicAddress,
        ushort publicPort,
        string localAddress,
        ushort localPort,
        int priority = 100
    ) => new()
    {
        Type = IceCandidateType.ServerReflexive,
        Transport = IceTransport.Udp,
        Address = publicAddress,
        Port = publicPort,
        Priority = priority,
        RelatedAddress = localAddress,
        RelatedPort = localPort,
        Foundation = $"srflx-{localAddress}"
    };

    /// <summary>
    /// Creates a relay candidate for TURN-based connectivity.
    /// </summary>
    public static IceCandidate Relay(string relayAddress, ushort relayPort, int priority = 50)
        => new()
        {
            Type = IceCandidateType.Relay,
            Transport = IceTransport.Udp,
            Address = relayAddress,
            Port = relayPort,
            Priority = priority,
            Foundation = $"relay-{relayAddress}"
        };
}

/// <summary>
/// ICE credentials for authentication during candidate exchange.
/// </summary>
public sealed record IceCredentials
{
    /// <summary>Username fragment for ICE-LITE stateless connectivity.</summary>
    public required string UsernameFragment { get; init; }

    /// <summary>Password for ICE-LITE authentication.</summary>
    public required string Password { get; init; }

    /// <summary>
    /// Generates new random ICE credentials.
    /// </summary>
    public static IceCredentials Generate()
        => new()
        {
            UsernameFragment = Convert.ToBase64String(RandomNumberGenerator.GetBytes(6)),
            Password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
        };
}

/// <summary>
/// Candidate exchange bundle for signaling.
/// </summary>
public sealed record CandidateExchange
{
    /// <summary>Session identifier.</summary>
    public required Guid EntityId { get; init; }

    /// <summary>ICE candidates for this peer.</summary>
    public required ImmutableArray<IceCandidate> Candidates { get; init; }

    /// <summary>ICE credentials for this peer.</summary>
    public required IceCredentials Credentials { get; init; }

    /// <summary>Timestamp when exchange was created.</summary>
    public required DateTimeOffset Timestamp { get; init; }
}
