using ConnectivityPlane.SmartSdrCompat.Gateway;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Tunnel;

/// <summary>
/// Adapter that wraps ITunnelChannel for waterfall streaming.
/// </summary>
public sealed class WaterfallChannelAdapter(ITunnelChannel tunnelChannel, ILogger<WaterfallChannelAdapter>? logger = null)
    : TunnelEnvelopeChannelAdapter(tunnelChannel, logger);
