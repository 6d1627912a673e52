/*
 * Exercises the client-side bridges against in-memory channels and real loopback sockets. For the
 * TCP bridge, TestTcpChannel takes the place of the tunnel: the test reads its Sent queue to see
 * what the bridge forwarded and fills its Incoming queue to speak for the radio, while a real
 * TcpClient plays the local program. For the UDP bridges, CreateBridge wraps each kind in a
 * UdpBridge record, so one test body can start, stop, inject datagrams and read the output from a
 * loopback UdpClient for every kind. The waits that depend on a bridge are capped by the shared
 * Timeout, so a stalled bridge fails the test instead of hanging it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.SmartSdrCompat.Client;

namespace SmartSdrCompat.Tests;

public class ClientBridgeTests
{
    /// <summary>
    /// Cap on the waits below that depend on a bridge doing something; a missing message surfaces
    /// as a TimeoutException instead of a hung run.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>Tunnel TCP channel whose far end is driven by the test.</summary>
    private sealed class TestTcpChannel : ITcpTunnelChannel
    {
        /// <summary>
        /// Everything the bridge sends towards the gateway lands here in order, so a test can read
        /// the connect, data and disconnect messages one at a time.
        /// </summary>
        public Channel<TcpTunnelMessage> Sent { get; } = Channel.CreateUnbounded<TcpTunnelMessage>();
        /// <summary>
        /// Messages the test writes here are what the bridge's ReceiveAsync hands back, as if they
        /// came from the gateway side.
        /// </summary>
        public Channel<TcpTunnelMessage> Incoming { get; } = Channel.CreateUnbounded<TcpTunnelMessage>();
        /// <summary>
        /// Reports the tunnel as up for the whole test.
        /// </summary>
        public bool IsConnected => true;
        /// <summary>
        /// Records a Connect whose second id is empty; the tests check only its type, port and
        /// connection id.
        /// </summary>
        public ValueTask SendConnectAsync(Guid id, int port, CancellationToken ct = default) => Sent.Writer.WriteAsync(TcpTunnelMessage.Connect(id, Guid.Empty, port), ct);
        public ValueTask SendConnectedAsync(Guid id, CancellationToken ct = default) => Sent.Writer.WriteAsync(TcpTunnelMessage.Connected(id), ct);
        public ValueTask SendDataAsync(Guid id, ReadOnlyMemory<byte> data, CancellationToken ct = default) => Sent.Writer.WriteAsync(TcpTunnelMessage.DataMessage(id, data), ct);
        public ValueTask SendDisconnectAsync(Guid id, CancellationToken ct = default) => Sent.Writer.WriteAsync(TcpTunnelMessage.Disconnected(id), ct);
        /// <summary>
        /// Waits until the test writes to Incoming or ct is cancelled.
        /// </summary>
        public async ValueTask<TcpTunnelMessage> ReceiveAsync(CancellationToken ct = default) => await Incoming.Reader.ReadAsync(ct);
        /// <summary>
        /// Waits for the bridge's next outgoing message; if none arrives within Timeout, the
        /// returned task faults.
        /// </summary>
        public Task<TcpTunnelMessage> NextSentAsync() => Sent.Reader.ReadAsync().AsTask().WaitAsync(Timeout);
        /// <summary>
        /// Queues ASCII text as a single data message from the radio on connection id; splitting
        /// one line over two calls exercises the bridge's line reassembly.
        /// </summary>
        public void FromRadio(Guid id, string text) => Incoming.Writer.TryWrite(TcpTunnelMessage.DataMessage(id, Encoding.ASCII.GetBytes(text)));
    }

    /// <summary>
    /// Reads one line the bridge wrote to the local program; the ! silences the null returned at
    /// end of stream, so a closed connection shows up as a failed comparison.
    /// </summary>
    private static async Task<string> ReadLineAsync(StreamReader reader) =>
        (await reader.ReadLineAsync().WaitAsync(Timeout))!;

    /// <summary>
    /// Follows one connection end to end: accepting the local client sends a Connect for port 4992,
    /// client bytes pass through unchanged, radio lines are reassembled and get their addresses
    /// rewritten, interlock lines drive OnTxStateChanged, and closing the client sends
    /// Disconnected.
    /// </summary>
    [Fact]
    public async Task TcpBridgeRelaysAndPointsRadioAddressesAtThisMachine()
    {
        var channel = new TestTcpChannel();
        // Listen port 0 lets the OS pick a free port, which is read back through ActualListenPort.
        // The init properties are the rewrite targets: radio ip= values become
        // LocalNetworkAddress, and the ip and port of a dax_tx stream become TxStreamAddress and
        // TxAudioPort.
        await using var bridge = new ClientTcpBridge(Guid.NewGuid(), channel, null, null, IPAddress.Loopback, 0)
        {
            LocalNetworkAddress = IPAddress.Parse("10.1.2.3"),
            TxStreamAddress = IPAddress.Loopback,
            TxAudioPort = 5001
        };
        // Collects the TX flags in order so both transitions can be checked.
        var txStates = new List<bool>();
        bridge.OnTxStateChanged = txStates.Add;
        bridge.Start();

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, bridge.ActualListenPort);
        var connect = await channel.NextSentAsync();
        // The bridge asks for 4992 even though the program connected to an OS-chosen local port.
        Assert.Equal((TcpTunnelMessageType.Connect, 4992), (connect.Type, connect.Port));
        // Acknowledges the connect under the id the bridge chose, so later data is matched to this
        // connection.
        channel.Incoming.Writer.TryWrite(TcpTunnelMessage.Connected(connect.ConnectionId));

        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes("C1|client udpport 4991\n"));
        var data = await channel.NextSentAsync();
        // Commands going out are forwarded byte for byte, trailing newline included.
        Assert.Equal("C1|client udpport 4991\n", Encoding.ASCII.GetString(data.Data.Span));

        // A line split over two messages is delivered whole and rewritten.
        channel.FromRadio(connect.ConnectionId, "S1|radio ip=192.16");
        // Completes the split line; the same message carries a dax_tx stream line whose address
        // and port must both be rewritten.
        channel.FromRadio(connect.ConnectionId, "8.1.50 nickname=x\nS1|stream 0x84000000 type=dax_tx ip=192.168.1.50 port=4991\n");
        // TRANSMITTING followed by READY should report TX as true and then false.
        channel.FromRadio(connect.ConnectionId, "S1|interlock state=TRANSMITTING\nS1|interlock state=READY\n");
        var reader = new StreamReader(stream, Encoding.ASCII);
        // Only the ip value changes to LocalNetworkAddress; the rest of the line, such as
        // nickname=x, is kept.
        Assert.Equal("S1|radio ip=10.1.2.3 nickname=x", await ReadLineAsync(reader));
        // The stream's port changes from 4991 to TxAudioPort 5001, and its ip changes to
        // TxStreamAddress.
        Assert.Equal("S1|stream 0x84000000 type=dax_tx ip=127.0.0.1 port=5001", await ReadLineAsync(reader));
        // Reading both interlock lines through the bridge makes sure it has processed them before
        // txStates is checked.
        await ReadLineAsync(reader);
        await ReadLineAsync(reader);
        Assert.Equal([true, false], txStates);

        // Closing the local socket should lead the bridge to tell the gateway that the connection
        // is gone.
        client.Close();
        Assert.Equal(TcpTunnelMessageType.Disconnected, (await channel.NextSentAsync()).Type);
    }

    /// <summary>
    /// When the gateway answers a Connect with an Error, the bridge must drop the local client,
    /// raise ClientDisconnected with the client's address and stop counting the connection as
    /// active.
    /// </summary>
    [Fact]
    public async Task TcpBridgeClosesLocalClientWhenGatewayRefuses()
    {
        var channel = new TestTcpChannel();
        await using var bridge = new ClientTcpBridge(Guid.NewGuid(), channel, null, null, IPAddress.Loopback, 0);
        // Completes with the address passed to ClientDisconnected; TrySetResult keeps a repeated
        // event from throwing.
        var disconnected = new TaskCompletionSource<IPAddress>();
        bridge.ClientDisconnected += ip => disconnected.TrySetResult(ip);
        bridge.Start();

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, bridge.ActualListenPort);
        var connect = await channel.NextSentAsync();
        // Refuses the connection with an error; the test relies on the refusal, not on the code's
        // value.
        channel.Incoming.Writer.TryWrite(TcpTunnelMessage.Error(connect.ConnectionId, 6465));

        Assert.Equal(IPAddress.Loopback, await disconnected.Task.WaitAsync(Timeout));
        // A read that returns 0 bytes shows that the bridge closed its side of the local socket.
        Assert.Equal(0, await client.GetStream().ReadAsync(new byte[16]).AsTask().WaitAsync(Timeout));
        Assert.Equal(0, bridge.Stats.ActiveConnections);
    }

    /// <summary>
    /// No authorization gives 6440; authorization with port 5001, which is not in AllowedPorts,
    /// gives 6449; authorization with port 4991 passes with code 0.
    /// </summary>
    [Theory]
    [InlineData(false, 4991, 6440)]
    [InlineData(true, 5001, 6449)]
    [InlineData(true, 4991, 0)]
    public async Task TxBridgeNeedsAuthorizationAndTheRadioTxPort(bool granted, int port, int expectedCode)
    {
        var channel = new InMemoryTxChannel();
        // Fixed ports with 4991 as the single allowed entry, so any other destination port is
        // refused.
        var config = new FlexTxConfig { UseDynamicPorts = false, AllowedPorts = [4991], PortsPerSession = 1 };
        // With ControlTxEnabled set, the grant and the port are the only conditions that vary
        // between cases.
        await using var bridge = new ClientTxBridge(Guid.NewGuid(), Guid.NewGuid(), channel, config) { ControlTxEnabled = true };
        if (granted)
            await bridge.GrantAuthorizationAsync(TxAuthorization.DefaultExtra(bridge.SessionId, "W1AW"));

        // The cases differ only in destination port and in whether a grant was made; the payload
        // is plain zeros.
        var result = await bridge.SendTxPacketAsync(new UdpDatagramEnvelope
        {
            SessionId = bridge.SessionId,
            Direction = UdpDirection.ClientToGateway,
            DestinationAddress = IPAddress.Any,
            DestinationPort = (ushort)port,
            Payload = new byte[64]
        });

        Assert.Equal(expectedCode, result.ReasonCode);
        // IsValid must agree with a reason code of zero.
        Assert.Equal(expectedCode == 0, result.IsValid);
    }

    /// <summary>
    /// The runtime bridge gets one envelope for another session and then one for its own, and only
    /// its own may reach the local socket.
    /// </summary>
    [Fact]
    public async Task RuntimeBridgeDeliversOnlyItsSessionsDatagrams()
    {
        // Binding to port 0 takes a free loopback port, which then becomes the bridge's single
        // allowed port.
        using var local = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)local.Client.LocalEndPoint!).Port;
        var channel = new InMemoryRuntimeChannel();
        var sessionId = Guid.NewGuid();
        await using var bridge = new ClientRuntimeBridge(sessionId, channel, new FlexRuntimeConfig { AllowedPorts = [port] });
        bridge.Start();

        foreach (var (session, text) in new[] { (Guid.NewGuid(), "other"), (sessionId, "ours") })
        {
            await channel.InjectReceived.WriteAsync(new UdpDatagramEnvelope
            {
                SessionId = session,
                Direction = UdpDirection.GatewayToClient,
                DestinationAddress = IPAddress.Loopback,
                DestinationPort = (ushort)port,
                Payload = Encoding.ASCII.GetBytes(text)
            });
        }

        // The other session's envelope was written first, so reading "ours" as the first datagram
        // shows the foreign one was dropped.
        var received = await local.ReceiveAsync().WaitAsync(Timeout);
        Assert.Equal("ours", Encoding.ASCII.GetString(received.Buffer));
    }

    /// <summary>Billing hook whose every call fails.</summary>
    private sealed class FailingBillingHook : IRxMediaBillingHook
    {
        /// <summary>
        /// Throws at the call itself instead of returning a faulted ValueTask, so the bridge has to
        /// handle an exception raised synchronously.
        /// </summary>
        public ValueTask OnRxMediaEventAsync(RxMediaEvent evt, CancellationToken ct = default) =>
            throw new InvalidOperationException("billing unavailable");
    }

    /// <summary>One of the client's tunnel-to-local UDP bridges, driven the same way whatever its kind.</summary>
    private sealed record UdpBridge(IAsyncDisposable Bridge, Action Start, Func<Task> StopAsync, Func<string> State,
        Action<IPAddress> AddForwardAddress, ChannelWriter<UdpDatagramEnvelope> Inject, Guid SessionId);

    /// <summary>
    /// Builds one bridge of the named kind over a fresh in-memory channel and packs its members
    /// into a UdpBridge. The audio, waterfall, FFT and meter kinds use the session id for both ids,
    /// the client-permissive config and the given hook, with RuntimeChannelActive set. Any other
    /// kind string yields a runtime bridge whose single allowed port is port; it ignores hook, and
    /// its AddForwardAddress does nothing.
    /// </summary>
    private static UdpBridge CreateBridge(string kind, int port, IRxMediaBillingHook? hook = null)
    {
        var sessionId = Guid.NewGuid();
        switch (kind)
        {
            case "audio":
                var audioChannel = new InMemoryAudioRxChannel();
                var audio = new ClientAudioRxBridge(sessionId, sessionId, audioChannel, FlexAudioRxConfig.ClientPermissive, hook) { RuntimeChannelActive = true };
                return new(audio, audio.Start, audio.StopAsync, () => audio.State.ToString(), audio.AddForwardAddress, audioChannel.InjectReceived, sessionId);
            case "waterfall":
                var waterfallChannel = new InMemoryWaterfallChannel();
                var waterfall = new ClientWaterfallBridge(sessionId, sessionId, waterfallChannel, FlexWaterfallConfig.ClientPermissive, hook) { RuntimeChannelActive = true };
                return new(waterfall, waterfall.Start, waterfall.StopAsync, () => waterfall.State.ToString(), waterfall.AddForwardAddress, waterfallChannel.InjectReceived, sessionId);
            case "fft":
                var fftChannel = new InMemoryFFTChannel();
                var fft = new ClientFFTBridge(sessionId, sessionId, fftChannel, FlexFFTConfig.ClientPermissive, hook) { RuntimeChannelActive = true };
                return new(fft, fft.Start, fft.StopAsync, () => fft.State.ToString(), fft.AddForwardAddress, fftChannel.InjectReceived, sessionId);
            case "meter":
                var meterChannel = new InMemoryMeterChannel();
                var meter = new ClientMeterBridge(sessionId, sessionId, meterChannel, FlexMeterConfig.ClientPermissive, hook) { RuntimeChannelActive = true };
                return new(meter, meter.Start, meter.StopAsync, () => meter.State.ToString(), meter.AddForwardAddress, meterChannel.InjectReceived, sessionId);
            default:
                var runtimeChannel = new InMemoryRuntimeChannel();
                var runtime = new ClientRuntimeBridge(sessionId, runtimeChannel, new FlexRuntimeConfig { AllowedPorts = [port] });
                return new(runtime, runtime.Start, runtime.StopAsync, () => runtime.State.ToString(), _ => { }, runtimeChannel.InjectReceived, sessionId);
        }
    }

    /// <summary>Sends enough VITA-sized datagrams to fill the audio pacer's prefill.</summary>
    private static async Task InjectAsync(UdpBridge bridge, int port)
    {
        // Sends 60 envelopes of 32 bytes to the bridge's session and port, more than the 50-packet
        // prefill; every kind gets the same count.
        for (var i = 0; i < 60; i++)
        {
            await bridge.Inject.WriteAsync(new UdpDatagramEnvelope
            {
                SessionId = bridge.SessionId,
                Direction = UdpDirection.GatewayToClient,
                DestinationAddress = IPAddress.Loopback,
                DestinationPort = (ushort)port,
                Payload = new byte[32]
            });
        }
    }

    /// <summary>
    /// After StopAsync, a second Start must leave the bridge forwarding; one datagram arriving at
    /// the local socket is enough to show it.
    /// </summary>
    [Theory]
    [InlineData("audio")]
    [InlineData("waterfall")]
    [InlineData("fft")]
    [InlineData("meter")]
    [InlineData("runtime")]
    public async Task BridgeForwardsAgainAfterStopAndStart(string kind)
    {
        using var local = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)local.Client.LocalEndPoint!).Port;
        var bridge = CreateBridge(kind, port);
        // Disposes whichever bridge kind was built when the test ends.
        await using var _ = bridge.Bridge;

        bridge.Start();
        await bridge.StopAsync();
        bridge.Start();
        await InjectAsync(bridge, port);

        await local.ReceiveAsync().WaitAsync(Timeout);
    }

    /// <summary>
    /// With both loopback addresses added as forward targets, datagrams must reach one socket of
    /// each address family on the same port.
    /// </summary>
    [Theory]
    [InlineData("audio")]
    [InlineData("waterfall")]
    [InlineData("fft")]
    [InlineData("meter")]
    public async Task RxBridgeForwardsToIPv4AndIPv6Loopback(string kind)
    {
        // Binds IPv6 first on port 0, then binds IPv4 to the same number, so a single destination
        // port reaches both sockets.
        using var v6 = new UdpClient(new IPEndPoint(IPAddress.IPv6Loopback, 0));
        var port = ((IPEndPoint)v6.Client.LocalEndPoint!).Port;
        using var v4 = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        var bridge = CreateBridge(kind, port);
        await using var _ = bridge.Bridge;
        bridge.AddForwardAddress(IPAddress.Loopback);
        bridge.AddForwardAddress(IPAddress.IPv6Loopback);

        bridge.Start();
        await InjectAsync(bridge, port);

        // Each socket must receive at least one datagram within Timeout.
        await Task.WhenAll(v4.ReceiveAsync(), v6.ReceiveAsync()).WaitAsync(Timeout);
    }

    /// <summary>
    /// No datagrams are injected: with a hook that throws, StopAsync must still complete and leave
    /// the state as Stopped.
    /// </summary>
    [Theory]
    [InlineData("audio")]
    [InlineData("waterfall")]
    [InlineData("fft")]
    [InlineData("meter")]
    public async Task RxBridgeStopsWhenBillingHookFails(string kind)
    {
        // Port 4993 matters only to the runtime kind, which these cases do not build.
        var bridge = CreateBridge(kind, 4993, new FailingBillingHook());
        await using var _ = bridge.Bridge;
        bridge.Start();

        await bridge.StopAsync();

        Assert.Equal("Stopped", bridge.State());
    }
}
