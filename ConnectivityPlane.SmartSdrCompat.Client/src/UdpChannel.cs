using ConnectivityPlane.Contracts;
using System.Net.Sockets;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// Client-side abstraction for a UDP relay channel.
/// Provides the structured send/receive interface
/// (discovery, radio control, subscribed push, audio RX, uplink TX, runtime forwarding).
///
/// Discovery is pulled from the remote Discovery Foundation and exposed through
/// this same channel so that the orchestrator receives a single populated view
/// for all subsequent runtime operations.
/// </summary>
public interface IDiscoveryChannel
{
    /// <summary>Sends a discovery UDP datagram envelope through the channel.</summary>
    ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default);

    /// <summary>Receives the next discovered radio from the remote Discovery Foundation.</summary>
    ValueTask<UdpDatagramEnvelope> ReceiveAsync(CancellationToken cancellationToken = default);

    /// <summary>Whether the channel is currently connected.</summary>
    bool IsConnected { get; }
}

/// <summary>
/// Client-side abstraction for a runtime UDP relay channel.
/// Provides the structured send/receive interface for radio control,
/// subscribed push, status push, meter data, and audio RX/TX.
/// </summary>
public interface IRuntimeChannel
{
    /// <summary>Sends a runtime UDP datagram envelope.</summary>
    ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default);

    /// <summary>Receives the next runtime UDP datagram envelope.</summary>
    ValueTask<UdpDatagramEnvelope> ReceiveAsync(CancellationToken cancellationToken = default);

    /// <summary>Whether the channel is currently connected.</summary>
    bool IsConnected { get; }
}
