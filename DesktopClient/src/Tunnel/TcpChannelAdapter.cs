using ConnectivityPlane.SmartSdrCompat.Gateway;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Tunnel;

/// <summary>
/// Adapter that converts TunnelChannel to ITcpTunnelChannel.
/// </summary>
public sealed class TcpChannelAdapter(ITunnelChannel tunnelChannel, Guid sessionId, ILogger<TcpChannelAdapter>? logger = null)
    : TunnelTcpChannelAdapter(tunnelChannel, sessionId, logger);
