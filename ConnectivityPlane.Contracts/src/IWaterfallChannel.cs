using System.Threading;
using System.Threading.Tasks;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Interface for UDP datagram exchange of waterfall data (spectrum visualization).
/// </summary>
public interface IWaterfallChannel
{
    /// <summary>
    /// True if waterfall channel is in active state.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Sends waterfall datagram to remote peer.
    /// </summary>
    ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default);

    /// <summary>
    /// Awaits incoming waterfall datagram from remote peer.
    /// </summary>
    ValueTask<UdpDatagramEnvelope> ReceiveAsync(CancellationToken cancellationToken = default);
}
