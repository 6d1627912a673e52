using ConnectivityPlane.Contracts;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// A radio the gateway can serve, as announced to the operator by <see cref="GatewayDiscoveryBridge"/>.
/// </summary>
public sealed record DiscoveredRadioInfo
{
    public required string SerialNumber { get; init; }
    public required string Model { get; init; }

    /// <summary>The radio's own address, where the gateway reaches it.</summary>
    public required string IpAddress { get; init; }

    /// <summary>Address the announcement carries and is addressed to; the radio's own when null.</summary>
    public string? AdvertisedIpAddress { get; init; }

    /// <summary>Discovery port the announcement goes to, and the TCP API port it advertises.</summary>
    public int Port { get; init; } = FlexDiscoveryConfig.DefaultDiscoveryPort;

    public string Status { get; init; } = "Available";
    public int MaxClients { get; init; } = 2;
    public bool IsWanRadio { get; init; }
}
