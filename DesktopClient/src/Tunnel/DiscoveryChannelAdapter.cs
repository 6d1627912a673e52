using ConnectivityPlane.SmartSdrCompat.Gateway;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Tunnel;

/// <summary>
/// Adapter that wraps ITunnelChannel for radio discovery, pointing announcements at this machine.
/// </summary>
public sealed class DiscoveryChannelAdapter(ITunnelChannel tunnelChannel, ILogger<DiscoveryChannelAdapter>? logger = null)
    : TunnelDiscoveryChannelAdapter(tunnelChannel, logger);
