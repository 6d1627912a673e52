using System.Threading;
using System.Threading.Tasks;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Interface for UDP datagram exchange of FFT (Fast Fourier Transform) waterfall data.
/// </summary>
public interface IFFTChannel
{
    /// <summary>
    /// True if FFT channel is in active state.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Sends FFT waterfall datagram to remote peer.
    /// </summary>
    ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default);

    /// <summary>
    /// Awaits incoming FFT datagram from remote peer.
    /// </summary>
    ValueTask<UdpDatagramEnvelope> ReceiveAsync(CancellationToken cancellationToken = default);
}
