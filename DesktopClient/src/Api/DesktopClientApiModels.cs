using System.Collections.Immutable;

namespace DesktopClient.Api;

/// <summary>
/// Transport is compared case-insensitively with Udp, Tcp and TcpTls. Any other value leaves IsUdp,
/// IsTcp and IsTcpTls all false.
/// </summary>
public sealed record IceCandidateDto
{
    public required string Type { get; init; }
    public required string Transport { get; init; }
    public required string Address { get; init; }
    public required ushort Port { get; init; }
    public required int Priority { get; init; }
    public string? RelatedAddress { get; init; }
    public ushort? RelatedPort { get; init; }
    public string? TlsHostname { get; init; }
    public string? GatewayPublicKeyBase64 { get; init; }

    /// <summary>
    /// Whether this candidate uses UDP transport.
    /// </summary>
    public bool IsUdp => Transport.Equals("Udp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether this candidate uses TCP transport.
    /// </summary>
    public bool IsTcp => Transport.Equals("Tcp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether this candidate uses TCP-TLS transport.
    /// </summary>
    public bool IsTcpTls => Transport.Equals("TcpTls", StringComparison.OrdinalIgnoreCase);
}

public sealed record IceCredentialsDto
{
    public required string UsernameFragment { get; init; }
    public required string Password { get; init; }
}

/// <summary>
/// Session permissions for a station session.
/// </summary>
public sealed record SessionPermissions
{
    public required bool TxAllowed { get; init; }
    public required int MaxPowerWatts { get; init; }
    /// <summary>
    /// Defaults to Empty rather than a default ImmutableArray, because enumerating or counting a
    /// default ImmutableArray throws.
    /// </summary>
    public ImmutableArray<string> AllowedBands { get; init; } = ImmutableArray<string>.Empty;
    public ImmutableArray<string> AllowedModes { get; init; } = ImmutableArray<string>.Empty;
    public TimeSpan? MaxSessionDuration { get; init; }
}

/// <summary>
/// Summary details for a station owned by the currently signed-in user.
/// </summary>
public sealed record OwnedStationInfo
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public required string OwnerCallsign { get; init; }
    /// <summary>
    /// Enable/disable flag from the station's configuration.
    /// </summary>
    public bool IsEnabled { get; init; }
    /// <summary>
    /// Operational status string of the station.
    /// </summary>
    public string? Status { get; init; }
    /// <summary>
    /// Stored separately from Radios, not computed from it, so the two may differ.
    /// </summary>
    public int RadioCount { get; init; }
    /// <summary>
    /// Defaults to an empty array, so Radios is not null unless an initializer sets it to null.
    /// </summary>
    public IReadOnlyList<OwnedStationRadio> Radios { get; init; } = Array.Empty<OwnedStationRadio>();
}

/// <summary>
/// A single radio attached to a station.
/// </summary>
public sealed record OwnedStationRadio
{
    public required string SerialNumber { get; init; }
    public required string Model { get; init; }
    public string? FriendlyName { get; init; }
    /// <summary>
    /// Nothing in this record keeps more than one radio per station from being marked primary.
    /// </summary>
    public bool IsPrimary { get; init; }
}

/// <summary>
/// Holds a station's agent key.
/// </summary>
public sealed record AgentKeyResponse
{
    public required string AgentKey { get; init; }
}
