// Stand-in for the control plane's network edges: the UDP NAT reflector that answers NatProbeProtocol
// requests with the source address it observed, and the TCP relay that carries a tunnel's datagrams,
// each framed with a 2-byte big-endian length, to a station agent's UDP endpoint and back.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using ConnectivityPlane.Contracts;

namespace Stubs.ControlPlane;

/// <summary>Answers NAT probe requests with the endpoint they came from.</summary>
public sealed class NatReflector : IDisposable
{
    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<string, byte> _seen = new();

    public NatReflector(IPEndPoint bind)
    {
        _udp = new UdpClient(bind);
        _ = RunAsync(_cts.Token);
    }

    public IPEndPoint LocalEndPoint => (IPEndPoint)_udp.Client.LocalEndPoint!;

    /// <summary>Whether a probe ever came from this endpoint.</summary>
    public bool HasSeen(string address, int port) => _seen.ContainsKey($"{address}:{port}");

    private async Task RunAsync(CancellationToken ct)
    {
        var nonce = new byte[NatProbeProtocol.NonceLength];
        var reply = new byte[NatProbeProtocol.ResponseSize];
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var received = await _udp.ReceiveAsync(ct);
                if (!NatProbeProtocol.TryReadType(received.Buffer, out var type) || type != NatProbeProtocol.MessageType.Request
                    || !NatProbeProtocol.TryReadNonce(received.Buffer, nonce) || received.RemoteEndPoint.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                _seen[$"{received.RemoteEndPoint.Address}:{received.RemoteEndPoint.Port}"] = 0;
                var length = NatProbeProtocol.WriteResponse(reply, nonce, received.RemoteEndPoint);
                await _udp.SendAsync(reply.AsMemory(0, length), received.RemoteEndPoint, ct);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                // An ICMP error from an earlier reply surfaces here; the reflector keeps serving.
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _udp.Dispose();
    }
}

/// <summary>
/// Relays one session's TCP connections to the station agent's UDP endpoint: every length-prefixed
/// frame read from TCP goes out as one datagram, every datagram back from the agent goes in as one frame.
/// </summary>
public sealed class TcpRelay : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly IPEndPoint _target;
    private readonly CancellationTokenSource _cts = new();

    public TcpRelay(IPAddress bind, IPEndPoint target)
    {
        _target = target;
        _listener = new TcpListener(bind, 0);
        _listener.Start();
        _ = AcceptAsync(_cts.Token);
    }

    public IPEndPoint LocalEndPoint => (IPEndPoint)_listener.LocalEndpoint;

    private async Task AcceptAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(ct);
                _ = PipeAsync(client, ct);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                break;
            }
        }
    }

    private async Task PipeAsync(TcpClient client, CancellationToken ct)
    {
        using var _ = client;
        using var udp = new UdpClient(new IPEndPoint(LocalEndPoint.Address, 0));
        using var pipe = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var stream = client.GetStream();

        var toAgent = Task.Run(async () =>
        {
            var frame = new byte[ushort.MaxValue];
            while (true)
            {
                await stream.ReadExactlyAsync(frame.AsMemory(0, 2), pipe.Token);
                var length = BinaryPrimitives.ReadUInt16BigEndian(frame);
                await stream.ReadExactlyAsync(frame.AsMemory(0, length), pipe.Token);
                await udp.SendAsync(frame.AsMemory(0, length), _target, pipe.Token);
            }
        });
        var toClient = Task.Run(async () =>
        {
            while (true)
            {
                var received = await udp.ReceiveAsync(pipe.Token);
                if (!received.RemoteEndPoint.Equals(_target))
                    continue;
                var frame = new byte[2 + received.Buffer.Length];
                BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)received.Buffer.Length);
                received.Buffer.CopyTo(frame, 2);
                await stream.WriteAsync(frame, pipe.Token);
            }
        });

        await Task.WhenAny(toAgent, toClient);
        await pipe.CancelAsync();
        await Task.WhenAll(toAgent, toClient).ContinueWith(_ => { }, TaskScheduler.Default);
    }

    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync();
        _listener.Stop();
    }
}
