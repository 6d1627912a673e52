using System.Net;
using System.Net.Sockets;

namespace ConnectivityPlane.Tunnel.Transport;

/// <summary>
/// Datagram transport over one UDP socket. The same socket may carry tunnel packets,
/// NAT probes and punches.
/// </summary>
public sealed class UdpTransport : ITunnelTransport
{
    private Socket? _socket;

    /// <inheritdoc />
    public EndPoint LocalEndPoint => _socket?.LocalEndPoint ?? new IPEndPoint(IPAddress.Any, 0);

    /// <inheritdoc />
    public void Bind(EndPoint localEndPoint)
    {
        var socket = new Socket(localEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(localEndPoint);
        _socket = socket;
    }

    /// <summary>
    /// Binds to an ephemeral port on every local address of the family.
    /// </summary>
    public void BindAny(AddressFamily addressFamily)
        => Bind(new IPEndPoint(addressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));

    /// <inheritdoc />
    public async ValueTask SendAsync(ReadOnlyMemory<byte> data, EndPoint remoteEndPoint, CancellationToken cancellationToken = default)
    {
        var socket = _socket ?? throw new InvalidOperationException("Transport is not bound");

        // A host name is resolved to the first address of the socket's family.
        if (remoteEndPoint is DnsEndPoint dns)
        {
            var addresses = await Dns.GetHostAddressesAsync(dns.Host, cancellationToken).ConfigureAwait(false);
            var address = addresses.FirstOrDefault(a => a.AddressFamily == socket.AddressFamily)
                ?? throw new SocketException((int)SocketError.HostNotFound);
            remoteEndPoint = new IPEndPoint(address, dns.Port);
        }

        await socket.SendToAsync(data, SocketFlags.None, remoteEndPoint, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<TransportReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var socket = _socket ?? throw new InvalidOperationException("Transport is not bound");
        var anyEndPoint = new IPEndPoint(
            socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);

        var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, anyEndPoint, cancellationToken).ConfigureAwait(false);
        return new TransportReceiveResult(result.ReceivedBytes, result.RemoteEndPoint);
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Safe to call more than once.
        _socket?.Dispose();
        return ValueTask.CompletedTask;
    }
}
