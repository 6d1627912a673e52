using ConnectivityPlane.SmartSdrCompat.Gateway;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Tunnel;

/// <summary>
/// Adapter that wraps ITunnelChannel for meter streaming.
/// </summary>
public sealed class MeterChannelAdapter(ITunnelChannel tunnelChannel, ILogger<MeterChannelAdapter>? logger = null)
    : TunnelEnvelopeChannelAdapter(tunnelChannel, logger);
