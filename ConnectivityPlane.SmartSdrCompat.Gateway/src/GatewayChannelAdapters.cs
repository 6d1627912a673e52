using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

// The station's ends of the Flex tunnel channels; one class per channel so each logs under its
// own category.

/// <summary>Discovery channel: radio announcements to the operator.</summary>
public sealed class GatewayDiscoveryChannelAdapter(ITunnelChannel tunnelChannel, ILogger<GatewayDiscoveryChannelAdapter>? logger = null)
    : TunnelEnvelopeChannelAdapter(tunnelChannel, logger);

/// <summary>Runtime UDP channel.</summary>
public sealed class GatewayRuntimeChannelAdapter(ITunnelChannel tunnelChannel, ILogger<GatewayRuntimeChannelAdapter>? logger = null)
    : TunnelEnvelopeChannelAdapter(tunnelChannel, logger);

/// <summary>TCP channel carrying the radio's TCP API.</summary>
public sealed class GatewayTcpChannelAdapter(ITunnelChannel tunnelChannel, Guid sessionId, ILogger<GatewayTcpChannelAdapter>? logger = null)
    : TunnelTcpChannelAdapter(tunnelChannel, sessionId, logger);

/// <summary>TX audio channel from the operator.</summary>
public sealed class GatewayTxChannelAdapter(ITunnelChannel tunnelChannel, ILogger<GatewayTxChannelAdapter>? logger = null)
    : TunnelEnvelopeChannelAdapter(tunnelChannel, logger);

/// <summary>Audio RX channel to the operator.</summary>
public sealed class GatewayAudioRxChannelAdapter(ITunnelChannel tunnelChannel, ILogger<GatewayAudioRxChannelAdapter>? logger = null)
    : TunnelEnvelopeChannelAdapter(tunnelChannel, logger);

/// <summary>Waterfall channel to the operator.</summary>
public sealed class GatewayWaterfallChannelAdapter(ITunnelChannel tunnelChannel, ILogger<GatewayWaterfallChannelAdapter>? logger = null)
    : TunnelEnvelopeChannelAdapter(tunnelChannel, logger);

/// <summary>FFT (panadapter) channel to the operator.</summary>
public sealed class GatewayFFTChannelAdapter(ITunnelChannel tunnelChannel, ILogger<GatewayFFTChannelAdapter>? logger = null)
    : TunnelEnvelopeChannelAdapter(tunnelChannel, logger);

/// <summary>Meter channel to the operator.</summary>
public sealed class GatewayMeterChannelAdapter(ITunnelChannel tunnelChannel, ILogger<GatewayMeterChannelAdapter>? logger = null)
    : TunnelEnvelopeChannelAdapter(tunnelChannel, logger);
