using ConnectivityPlane.SmartSdrCompat.Gateway;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Tunnel;

/// <summary>
/// Adapter that wraps ITunnelChannel for TX audio.
/// </summary>
public sealed class TxChannelAdapter(ITunnelChannel tunnelChannel, ILogger<TxChannelAdapter>? logger = null)
    : TunnelEnvelopeChannelAdapter(tunnelChannel, logger);
