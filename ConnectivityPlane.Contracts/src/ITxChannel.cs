using System.Threading;
using System.Threading.Tasks;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Interface for UDP datagram transmission (transmit audio stream to remote peer).
/// </summary>
public interface ITxChannel
{
    /// <summary>
    /// True if transmit channel is in active state.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Sends audio datagram to remote peer.
    /// </summary>
    ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default);

    /// <summary>
    /// Awaits incoming audio datagram from remote peer.
    /// </summary>
    ValueTask<UdpDatagramEnvelope> ReceiveAsync(CancellationToken cancellationToken = default);
}
