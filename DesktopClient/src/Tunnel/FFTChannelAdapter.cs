using ConnectivityPlane.SmartSdrCompat.Gateway;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Tunnel;

/// <summary>
/// Adapter that wraps ITunnelChannel for FFT streaming.
/// </summary>
public sealed class FFTChannelAdapter(ITunnelChannel tunnelChannel, ILogger<FFTChannelAdapter>? logger = null)
    : TunnelEnvelopeChannelAdapter(tunnelChannel, logger);
