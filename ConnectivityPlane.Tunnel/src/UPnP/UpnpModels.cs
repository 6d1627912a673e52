using System.Net;
using System.Net.Sockets;

namespace ConnectivityPlane.UPnP;

/// <summary>
/// UPnP settings (configuration section "Upnp").
/// </summary>
public sealed class UpnpOptions
{
    /// <summary>
    /// Whether port mapping is attempted at all.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Name put on mappings that carry no description of their own.
    /// </summary>
    public string ApplicationName { get; set; } = "RemoteFlex";

    /// <summary>
    /// Lease requested for each mapping. Zero asks the router for a permanent mapping.
    /// </summary>
    public int MappingLifetimeMinutes { get; set; } = 60;

    /// <summary>
    /// How long before the lease ends the mappings are renewed.
    /// </summary>
    public int RenewalMarginMinutes { get; set; } = 5;

    /// <summary>
    /// Where the SSDP search is sent: the UPnP multicast group, or a single host and port.
    /// </summary>
    public string SearchEndpoint { get; set; } = "239.255.255.250:1900";
}

/// <summary>
/// Snapshot of the UPnP state.
/// </summary>
public sealed record UpnpStatus
{
    public bool IsEnabled { get; init; }
    public bool IsAvailable { get; init; }
    public bool HasActiveMappings { get; init; }
    public int MappedPortCount { get; init; }
    public IPAddress? PublicIpAddress { get; init; }
    public string? StatusMessage { get; init; }
}

/// <summary>
/// A port mapping to ask the router for.
/// </summary>
public sealed record UpnpPortMappingRequest
{
    public int InternalPort { get; init; }
    public int ExternalPort { get; init; }
    public ProtocolType Protocol { get; init; }
    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// A port mapping the router accepted.
/// </summary>
public sealed record UpnpPortMapping
{
    public int InternalPort { get; init; }
    public int ExternalPort { get; init; }
    public ProtocolType Protocol { get; init; }

    /// <summary>
    /// When the lease ends; null for a permanent mapping.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
}

/// <summary>
/// An internet gateway device found by the SSDP search.
/// </summary>
public sealed record UpnpDevice
{
    /// <summary>
    /// Control URL of the WAN connection service.
    /// </summary>
    public required Uri ControlUrl { get; init; }

    /// <summary>
    /// Service type of the WAN connection service (used in the SOAP action header).
    /// </summary>
    public required string ServiceType { get; init; }

    public IPAddress? ExternalAddress { get; init; }
}

/// <summary>
/// Outcome of <see cref="IUpnpService.DiscoverAsync"/>.
/// </summary>
public sealed record UpnpDiscoveryResult(bool Found, UpnpDevice? Device, string? ErrorMessage);

/// <summary>
/// Outcome of <see cref="IUpnpService.CreateMappingAsync"/>.
/// </summary>
public sealed record UpnpMappingResult(bool Success, UpnpPortMapping? Mapping, string? ErrorMessage);

/// <summary>
/// Maps ports on the internet gateway device (home router) through UPnP.
/// </summary>
public interface IUpnpService
{
    /// <summary>
    /// Raised whenever the status changes.
    /// </summary>
    event EventHandler<UpnpStatus>? StatusChanged;

    UpnpStatus GetStatus();

    /// <summary>
    /// Searches for an internet gateway device and reads its external address.
    /// </summary>
    Task<UpnpDiscoveryResult> DiscoverAsync(CancellationToken ct = default);

    /// <summary>
    /// Adds (or renews) a port mapping on the device found by <see cref="DiscoverAsync"/>.
    /// </summary>
    Task<UpnpMappingResult> CreateMappingAsync(UpnpPortMappingRequest request, CancellationToken ct = default);

    /// <summary>
    /// Asks the device for its external address; null without a device.
    /// </summary>
    Task<IPAddress?> GetExternalAddressAsync(CancellationToken ct = default);
}
