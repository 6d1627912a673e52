using System.Net;
using System.Net.Sockets;

namespace ConnectivityPlane.Tunnel.Transport;

/// <summary>
/// Datagram transport abstraction for the tunnel.
/// </summary>
public interface ITunnelTransport : IAsyncDisposable
{
    /// <summary>
    /// The local endpoint (available after Bind/Connect).
    /// </summary>
    EndPoint LocalEndPoint { get; }
    
    /// <summary>
    /// Sends a datagram to the specified endpoint.
    /// </summary>
    /// <param name="data">Datagram data to send.</param>
    /// <param name="remoteEndPoint">Destination endpoint.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    ValueTask SendAsync(ReadOnlyMemory<byte> data, EndPoint remoteEndPoint, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Receives a datagram.
    /// </summary>
    /// <param name="buffer">Buffer to receive data into.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result containing received data and remote endpoint.</returns>
    ValueTask<TransportReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Binds the transport to a local endpoint.
    /// </summary>
    void Bind(EndPoint localEndPoint);
}
