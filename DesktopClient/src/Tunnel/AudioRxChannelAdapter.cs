using ConnectivityPlane.SmartSdrCompat.Gateway;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Tunnel;

/// <summary>
/// Adapter that converts TunnelChannel to IAudioRxChannel.
/// </summary>
public sealed class AudioRxChannelAdapter(ITunnelChannel tunnelChannel, ILogger<AudioRxChannelAdapter>? logger = null)
    : TunnelEnvelopeChannelAdapter(tunnelChannel, logger);
