/*
 * Tests tunnel sessions between TunnelClient and TunnelGatewayListener on loopback, with a real
 * Noise handshake and tickets checked by Validate. Channel data flows both ways over UDP and over
 * a length-prefixed TCP stream, then sessions close. Other tests cover a refused ticket, the stub
 * handshake, a pending open cancelled by multiplexer disposal, and a repeated hello replacing its
 * session. PumpAsync is the client's receive loop; AcceptedStreamTransport frames the gateway end
 * of the stream.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ConnectivityPlane.Tunnel;
using ConnectivityPlane.Tunnel.Buffers;
using ConnectivityPlane.Tunnel.Crypto;
using ConnectivityPlane.Tunnel.Framing;
using ConnectivityPlane.Tunnel.Multiplexing;
using ConnectivityPlane.Tunnel.Transport;

namespace Tunnel.Tests;

public class TunnelSessionTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Validate grants this ID, so the client's session ID can be checked against it.
    /// </summary>
    private static readonly Guid GrantedSessionId = Guid.NewGuid();
    /// <summary>
    /// A fresh gateway key pair for each test instance.
    /// </summary>
    private readonly NoiseKeyPair _gatewayKey = NoiseKeyPair.Generate();

    /// <summary>
    /// Only the bytes "good" are valid; anything else is refused with 6002, the code the refusal
    /// test expects back.
    /// </summary>
    private static TicketValidationResult Validate(ReadOnlySpan<byte> ticket)
        => ticket.SequenceEqual("good"u8) ? TicketValidationResult.Valid(GrantedSessionId) : TicketValidationResult.Invalid(6002);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ClientSessionCarriesChannelDataBothWaysThenCloses(bool overTcp)
    {
        ITunnelTransport gatewayTransport, clientTransport;
        IPEndPoint gatewayEndPoint;
        if (overTcp)
        {
            // The accept is started before the connect so both can complete. The accepted socket
            // becomes the gateway end and outlives the listener disposed at block end.
            using var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            gatewayEndPoint = (IPEndPoint)tcpListener.LocalEndpoint;
            var tcp = new TcpTransport();
            var accept = tcpListener.AcceptSocketAsync();
            await tcp.ConnectAsync(gatewayEndPoint, Timeout);
            gatewayTransport = new AcceptedStreamTransport(await accept);
            clientTransport = tcp;
        }
        else
        {
            // The gateway binds to loopback for a known endpoint; the client binds to any IPv4
            // address.
            var udp = new UdpTransport();
            udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            gatewayEndPoint = (IPEndPoint)udp.LocalEndPoint;
            var clientUdp = new UdpTransport();
            clientUdp.BindAny(AddressFamily.InterNetwork);
            gatewayTransport = udp;
            clientTransport = clientUdp;
        }

        await using var listener = new TunnelGatewayListener(gatewayTransport, _gatewayKey, new RealNoiseHandshakeFactory(), Validate);
        var gatewaySession = new TaskCompletionSource<TunnelSession>();
        // Completes with the gateway's side of the session once the handshake finishes.
        listener.SessionEstablished += session => { gatewaySession.SetResult(session); return ValueTask.CompletedTask; };
        var acceptLoop = listener.AcceptAsync();

        var client = new TunnelClient(new RealNoiseHandshakeFactory());
        var result = await client.ConnectAsync(clientTransport, [gatewayEndPoint], _gatewayKey.PublicKey, "good"u8.ToArray());
        Assert.True(result.Success);
        Assert.Equal(GrantedSessionId, result.Session!.SessionId);

        using var pumpCts = new CancellationTokenSource();
        // Started as soon as the session exists, so the client processes gateway packets.
        var pump = PumpAsync(clientTransport, result.Session, pumpCts.Token);

        var serverSession = await gatewaySession.Task.WaitAsync(Timeout);
        var serverClosed = new TaskCompletionSource<int>();
        serverSession.Closed += reason => serverClosed.TrySetResult(reason);
        // The gateway side compresses by default, as the agent does; the client does not.
        await using var serverMux = new TunnelMultiplexer(serverSession);
        serverMux.Start();
        var clientMux = new TunnelMultiplexer(result.Session, new TunnelMultiplexerOptions { EnableCompression = false });
        clientMux.Start();

        // The client opens with an explicit ID; the server's accept by type must see that same ID.
        var clientChannel = await clientMux.OpenChannelAsync(ChannelType.FlexWaterfallUdp, ChannelId.FlexWaterfall).AsTask().WaitAsync(Timeout);
        var serverChannel = await serverMux.AcceptChannelAsync(ChannelType.FlexWaterfallUdp).AsTask().WaitAsync(Timeout);
        Assert.Equal(ChannelId.FlexWaterfall, serverChannel.Id);

        await clientChannel.WriteAsync("hello"u8.ToArray());
        Assert.Equal("hello"u8.ToArray(), (await FirstAsync(serverChannel)).ToArray());

        // "waterfall-bins " repeated 200 times is 3000 bytes and repeats heavily, so it
        // compresses, as TryCompress confirms. The client, which sends uncompressed, still gets
        // the original bytes back.
        var bins = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("waterfall-bins ", 200)));
        Assert.True(MuxFrameCompressor.TryCompress(bins, out _));
        await serverChannel.WriteAsync(bins);
        Assert.Equal(bins, (await FirstAsync(clientChannel)).ToArray());

        // Disposing the multiplexer closes its open channels without waiting for acks it can no
        // longer receive.
        var serverChannelClosed = new TaskCompletionSource<int>();
        serverChannel.Closed += reason => serverChannelClosed.TrySetResult(reason);
        // Disposal must finish within 2 s.
        await clientMux.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(2));
        Assert.Equal(6200, await serverChannelClosed.Task.WaitAsync(Timeout));
        // Disposing the client closes the session, which the gateway reports with the same code.
        await client.DisposeAsync();
        Assert.Equal(6200, await serverClosed.Task.WaitAsync(Timeout));

        // The pump stops only after both closures are seen.
        await pumpCts.CancelAsync();
        await pump;
        await clientTransport.DisposeAsync();
        if (overTcp)
        {
            // The gateway's receive loop ends on the stream's clean close.
            await acceptLoop.WaitAsync(Timeout);
            // The listener reports Closed once its loop has ended.
            Assert.Equal(TunnelGatewayState.Closed, listener.State);
        }
    }

    [Fact]
    public async Task BadTicketIsRefusedWithItsReasonCode()
    {
        var gatewayTransport = new UdpTransport();
        gatewayTransport.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        await using var listener = new TunnelGatewayListener(gatewayTransport, _gatewayKey, new RealNoiseHandshakeFactory(), Validate);
        _ = listener.AcceptAsync();
        await using var clientTransport = new UdpTransport();
        clientTransport.BindAny(AddressFamily.InterNetwork);

        await using var client = new TunnelClient(new RealNoiseHandshakeFactory());
        // A forged ticket gets no session and the reason code Validate chose.
        var result = await client.ConnectAsync(clientTransport, [gatewayTransport.LocalEndPoint], _gatewayKey.PublicKey, "forged"u8.ToArray());

        Assert.False(result.Success);
        Assert.Null(result.Session);
        Assert.Equal(6002, result.ReasonCode);
    }

    [Fact]
    public void StubHandshakeCarriesPayloadsBothWaysWithTheSameGatewayKey()
    {
        // The gateway's key pair serves one handshake after another, as in a listener.
        for (var i = 0; i < 2; i++)
        {
            // The initiator's first message carries the ticket, which the responder decrypts with
            // the gateway key pair. The responder's reply carries "welcome" back.
            using var initiator = StubNoiseHandshake.CreateInitiator();
            using var responder = StubNoiseHandshake.CreateResponder();
            var first = initiator.InitiateHandshake(_gatewayKey.PublicKey, "ticket"u8.ToArray());
            Assert.Equal("ticket"u8.ToArray(), responder.RespondToHandshake(_gatewayKey, first.MessageToSend!).DecryptedPayload);
            var second = responder.CompleteHandshake("welcome"u8.ToArray());
            Assert.Equal("welcome"u8.ToArray(), initiator.ProcessMessage(second.MessageToSend!).DecryptedPayload);
        }
    }

    [Fact]
    public async Task OpenPendingWhenTheMultiplexerStopsFails()
    {
        var gatewayTransport = new UdpTransport();
        gatewayTransport.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        await using var listener = new TunnelGatewayListener(gatewayTransport, _gatewayKey, new RealNoiseHandshakeFactory(), Validate);
        _ = listener.AcceptAsync();
        await using var clientTransport = new UdpTransport();
        clientTransport.BindAny(AddressFamily.InterNetwork);
        await using var client = new TunnelClient(new RealNoiseHandshakeFactory());
        var result = await client.ConnectAsync(clientTransport, [gatewayTransport.LocalEndPoint], _gatewayKey.PublicKey, "good"u8.ToArray());

        // No multiplexer runs on the gateway side, so the Open is never acknowledged.
        var clientMux = new TunnelMultiplexer(result.Session!);
        clientMux.Start();
        // The 100 ms delay lets the Open go out before the multiplexer is disposed.
        var open = clientMux.OpenChannelAsync(ChannelType.FlexMeterUdp).AsTask();
        await Task.Delay(100);
        await clientMux.DisposeAsync();

        // ThrowsAny also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => open.WaitAsync(Timeout));
    }

    [Fact]
    public async Task RepeatedHelloForATrackedSessionReplacesIt()
    {
        var gatewayTransport = new UdpTransport();
        gatewayTransport.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        await using var listener = new TunnelGatewayListener(gatewayTransport, _gatewayKey, new RealNoiseHandshakeFactory(), Validate);
        var established = new List<TunnelSession>();
        listener.SessionEstablished += session => { established.Add(session); return ValueTask.CompletedTask; };
        _ = listener.AcceptAsync();

        // Two hellos with the same ticket get the same session ID, the second from a new address.
        await using var firstTransport = new UdpTransport();
        firstTransport.BindAny(AddressFamily.InterNetwork);
        await using var firstClient = new TunnelClient(new RealNoiseHandshakeFactory());
        Assert.True((await firstClient.ConnectAsync(firstTransport, [gatewayTransport.LocalEndPoint], _gatewayKey.PublicKey, "good"u8.ToArray())).Success);
        await using var secondTransport = new UdpTransport();
        secondTransport.BindAny(AddressFamily.InterNetwork);
        await using var secondClient = new TunnelClient(new RealNoiseHandshakeFactory());
        // The same ticket gives the same granted session ID, now from a different local port.
        var second = await secondClient.ConnectAsync(secondTransport, [gatewayTransport.LocalEndPoint], _gatewayKey.PublicKey, "good"u8.ToArray());

        // The answered ping shows the gateway tracks the second session.
        using var pumpCts = new CancellationTokenSource();
        var pump = PumpAsync(secondTransport, second.Session!, pumpCts.Token);
        // An answered ping shows the gateway routes to the second session. Both handshakes raised
        // the event, and the first session is no longer active.
        Assert.NotNull(await second.Session!.PingAsync());
        Assert.Equal(2, established.Count);
        Assert.False(established[0].IsActive);
        await pumpCts.CancelAsync();
        await pump;
    }

    private static async Task<ReadOnlyMemory<byte>> FirstAsync(ITunnelChannel channel)
    {
        // Returns the first chunk read. The token cancels the read after Timeout; a channel that
        // ends without data throws.
        await foreach (var data in channel.ReadAllAsync().WithCancellation(new CancellationTokenSource(Timeout).Token))
        {
            return data;
        }
        throw new InvalidOperationException("Channel ended without data");
    }

    /// <summary>
    /// The client's receive loop: the tunnel client leaves reading to its caller.
    /// </summary>
    private static async Task PumpAsync(ITunnelTransport transport, TunnelSession session, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // Unlike OperatorTunnel's pump, this loop runs until cancelled, whatever the
                // session's state.
                var buffer = PooledBuffer.Rent(PooledBuffer.ReceiveBufferSize);
                var received = await transport.ReceiveAsync(buffer.Memory, ct);
                // A buffer is disposed here when its header can't be read or the session refuses
                // the packet. Otherwise the session owns it.
                if (!TunnelPacketHeader.TryReadFrom(buffer.Span[..received.BytesReceived], out var header)
                    || !await session.ProcessIncomingPacketAsync(new TunnelReceivedPacket(header, buffer, received.BytesReceived - TunnelPacketHeader.HeaderSize)))
                {
                    buffer.Dispose();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Gateway end of a tunnel stream, framed like <see cref="TcpTransport"/>.
    /// </summary>
    private sealed class AcceptedStreamTransport(Socket socket) : ITunnelTransport
    {
        /// <summary>
        /// The stream owns the socket, so disposing the stream closes the socket too.
        /// </summary>
        private readonly NetworkStream _stream = new(socket, ownsSocket: true);

        public EndPoint LocalEndPoint => socket.LocalEndPoint!;

        /// <summary>
        /// The socket is already connected when it is wrapped.
        /// </summary>
        public void Bind(EndPoint localEndPoint) => throw new NotSupportedException();

        public async ValueTask SendAsync(ReadOnlyMemory<byte> data, EndPoint remoteEndPoint, CancellationToken cancellationToken = default)
        {
            // Each packet gets a 2-byte big-endian length before it. A 300-byte packet goes out as
            // 0x01 0x2C then the 300 bytes. The ushort cast caps a frame at 65535 bytes.
            var frame = new byte[2 + data.Length];
            BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)data.Length);
            data.CopyTo(frame.AsMemory(2));
            await _stream.WriteAsync(frame, cancellationToken);
        }

        public async ValueTask<TransportReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var length = new byte[2];
            // Reads the length, then exactly that many bytes into the start of buffer.
            // ReadExactlyAsync throws EndOfStreamException if the stream ends early. The sender is
            // always the connected peer.
            await _stream.ReadExactlyAsync(length, cancellationToken);
            var size = BinaryPrimitives.ReadUInt16BigEndian(length);
            await _stream.ReadExactlyAsync(buffer[..size], cancellationToken);
            return new TransportReceiveResult(size, socket.RemoteEndPoint!);
        }

        public ValueTask DisposeAsync() => _stream.DisposeAsync();
    }
}
