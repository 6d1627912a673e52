using System.Threading;
using System.Threading.Tasks;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Interface for UDP datagram exchange of meter data (TX audio level reports).
/// </summary>
public interface IMeterChannel
{
    /// <summary>
    /// True if meter channel is in active state.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Sends meter report datagram to remote peer.
    /// </summary>
    ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default);

    /// <summary>
    /// Awaits incoming meter datagram from remote peer.
    /// </summary>
    ValueTask<UdpDatagramEnvelope> ReceiveAsync(CancellationToken cancellationToken = default);
}
