/*
 * Checks the gateway's UDP paths end to end over in-memory tunnel pairs. Discovery announcements
 * must reach a local program carrying the client's address and port, radio VITA streams must leave
 * through their own channels with audio limited to the DAX streams the interceptor saw, and TX
 * packets must reach the radio only once the gateway holds an authorization. Loopback UdpClients
 * act as the radio and the program, RadioList supplies a fixed set of discovered radios, and Vita
 * builds minimal packets whose stream and class ids decide their routing.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.SmartSdrCompat.Client;
using ConnectivityPlane.SmartSdrCompat.Gateway;
using ConnectivityPlane.Tunnel.Multiplexing;

namespace SmartSdrCompat.Tests;

public class GatewayUdpBridgeTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private sealed class RadioList(params DiscoveredRadioInfo[] radios) : IDiscoveredRadioProvider
    {
        /// <summary>
        /// Returns the same radios on every call, so discovery has a fixed set to choose from.
        /// </summary>
        public IReadOnlyList<DiscoveredRadioInfo> GetDiscoveredRadios() => radios;
    }

    private sealed class BlockedTxEvents : ITxBillingHook
    {
        /// <summary>
        /// Only TxBlocked events are queued; the rest are dropped, so the test can await the first
        /// refusal directly.
        /// </summary>
        public Channel<TxBillingEvent> Blocked { get; } = Channel.CreateUnbounded<TxBillingEvent>();

        public ValueTask OnTxBillingEventAsync(TxBillingEvent evt, CancellationToken cancellationToken = default) =>
            evt.EventType == TxBillingEventType.TxBlocked ? Blocked.Writer.WriteAsync(evt, cancellationToken) : ValueTask.CompletedTask;
    }

    /// <summary>
    /// Of two radios, only the one matching RadioSerialFilter may be announced, and its address and
    /// port must be replaced by the client adapter's local address and advertised port.
    /// </summary>
    [Fact]
    public async Task DiscoveryShowsTheTicketRadioAtTheOperatorsBridge()
    {
        using var program = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)program.Client.LocalEndPoint!).Port;
        // Subnet broadcast sends to the announced address, here this machine.
        var config = new FlexDiscoveryConfig { AllowedPorts = [port], UseSubnetBroadcast = true };
        // The two radios differ only in serial, so the serial check alone shows the filter at
        // work.
        DiscoveredRadioInfo Radio(string serial) => new()
        {
            SerialNumber = serial, Model = "FLEX-6600", IpAddress = "192.168.1.50", AdvertisedIpAddress = "127.0.0.1", Port = port
        };

        var sessionId = Guid.NewGuid();
        var (clientEnd, gatewayEnd) = MemoryTunnelChannel.CreatePair(ChannelType.FlexDiscoveryUdp);
        await using var gatewayAdapter = new GatewayDiscoveryChannelAdapter(gatewayEnd);
        await using var gateway = new GatewayDiscoveryBridge(sessionId, sessionId, gatewayAdapter, config, null,
            new RadioList(Radio("0000-1111"), Radio("1234-5678"))) { RadioSerialFilter = "1234-5678" };
        await using var clientAdapter = new TunnelDiscoveryChannelAdapter(clientEnd);
        // These values, not the radio's own address and port, must appear in the announcement the
        // program receives.
        clientAdapter.SetLocalNetworkAddress(IPAddress.Parse("10.1.2.3"));
        clientAdapter.SetAdvertisedPort(4993);
        await using var client = new ClientDiscoveryBridge(sessionId, clientAdapter, config);
        client.Start();
        gateway.Start();

        var packet = (await program.ReceiveAsync().WaitAsync(Timeout)).Buffer;
        // Skips the first 28 bytes of the packet to reach the announcement text.
        var text = Encoding.ASCII.GetString(packet, 28, packet.Length - 28);
        // The surrounding spaces stop the serial from matching inside a longer value.
        Assert.Contains(" serial=1234-5678 ", text);
        Assert.Contains(" ip=10.1.2.3 port=4993 ", text);
        // The header's packet size at bytes 2–3 counts 32-bit words (a 96-byte packet reads 24),
        // so it must still match after the text was rewritten to a different length.
        Assert.Equal(packet.Length / 4, BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2)));
    }

    [Fact]
    public async Task RadioStreamsLeaveThroughTheirOwnChannelsToTheProgramsStreamPort()
    {
        using var program = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var programPort = ((IPEndPoint)program.Client.LocalEndPoint!).Port;
        var sessionId = Guid.NewGuid();
        var allocator = new UdpPortAllocator(new UdpPortRange(15000, 15600));
        var interceptor = new TcpCommandInterceptor(allocator);
        interceptor.SetSessionVitaPort(sessionId, 4991);
        // Registers the program's UDP port as the session's stream destination, which is where the
        // packets must arrive.
        interceptor.InterceptCommand(sessionId, $"C1|client udpport {programPort}", out _);
        interceptor.InterceptCommand(sessionId, "C2|sub meter all", out _);
        // Marks stream 0x04000008 as dax_rx, so audio filtering lets it through and drops
        // 0x04000009, which was never announced.
        interceptor.ObserveRadioLine(sessionId, "S1|stream 0x04000008 type=dax_rx dax_channel=1 slice=0");

        // A single loopback socket receives the radio's packets; port 0 lets the OS choose it.
        await using var listener = new SharedVitaListener(null, new IPEndPoint(IPAddress.Loopback, 0));
        listener.Start();
        // Only the audio and meter pairs keep their client ends; the waterfall and FFT pairs are
        // created inline and then go unused.
        var audio = MemoryTunnelChannel.CreatePair(ChannelType.FlexAudioRxUdp);
        var meter = MemoryTunnelChannel.CreatePair(ChannelType.FlexMeterUdp);
        await using var bridge = new GatewayVitaMediaBridge(sessionId, sessionId,
            new GatewayAudioRxChannelAdapter(audio.Gateway),
            new GatewayWaterfallChannelAdapter(MemoryTunnelChannel.CreatePair(ChannelType.FlexWaterfallUdp).Gateway),
            new GatewayFFTChannelAdapter(MemoryTunnelChannel.CreatePair(ChannelType.FlexFFTUdp).Gateway),
            new GatewayMeterChannelAdapter(meter.Gateway),
            null, null, allocator, null, interceptor)
        {
            RadioAddress = IPAddress.Loopback, SessionReady = true, LeaseActive = true, RxAllowed = true
        };
        bridge.EnableAudioStreamFiltering();
        bridge.StartShared(listener);

        await using var audioAdapter = new TunnelEnvelopeChannelAdapter(audio.Client);
        await using var meterAdapter = new TunnelEnvelopeChannelAdapter(meter.Client);
        await using var audioBridge = new ClientAudioRxBridge(sessionId, sessionId, audioAdapter, FlexAudioRxConfig.ClientPermissive)
        {
            RuntimeChannelActive = true, SessionReady = true
        };
        await using var meterBridge = new ClientMeterBridge(sessionId, sessionId, meterAdapter, FlexMeterConfig.ClientPermissive)
        {
            RuntimeChannelActive = true, SessionReady = true
        };
        audioBridge.Start();
        meterBridge.Start();

        using var radio = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The three packets differ only in class code and stream id.
        var meterPacket = Vita(0x8002, 0x00000700);
        var otherAudio = Vita(0x03E3, 0x04000009);
        var daxAudio = Vita(0x03E3, 0x04000008);
        // The client's audio pacer holds each stream until 500 ms (50 packets) are buffered.
        var packets = new[] { meterPacket }.Concat(Enumerable.Repeat(otherAudio, 50)).Concat(Enumerable.Repeat(daxAudio, 50));
        // Every packet goes to the shared listener's socket, which is where a radio would send it.
        foreach (var packet in packets)
            await radio.SendAsync(packet, (IPEndPoint)listener.Socket!.Client.LocalEndPoint!);

        // Once playing, the pacer sends every stream it holds each 10 ms tick.
        var received = new List<byte[]>();
        // Ten datagrams are collected; the meter packet and the DAX audio must both be among them,
        // and the other audio must not appear.
        for (var i = 0; i < 10; i++)
            received.Add((await program.ReceiveAsync().WaitAsync(Timeout)).Buffer);
        Assert.Contains(received, p => p.SequenceEqual(meterPacket));
        Assert.Contains(received, p => p.SequenceEqual(daxAudio));
        Assert.DoesNotContain(received, p => p.SequenceEqual(otherAudio));
    }

    [Fact]
    public async Task TxReachesTheRadioOnlyWithAGrantedAuthorization()
    {
        using var radio = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var sessionId = Guid.NewGuid();
        // Fixed ports with 4991 as the single allowed entry, matching TxPacket's destination.
        var config = new FlexTxConfig { UseDynamicPorts = false, AllowedPorts = [4991] };
        var billing = new BlockedTxEvents();
        var (clientEnd, gatewayEnd) = MemoryTunnelChannel.CreatePair(ChannelType.FlexTxUdp);
        await using var gatewayAdapter = new GatewayTxChannelAdapter(gatewayEnd);
        await using var gateway = new GatewayTxBridge(sessionId, sessionId, gatewayAdapter, config, billing)
        {
            LeaseActive = true, RxChannelsActive = true, BillingAllowsTx = true
        };
        // The radio endpoint is the loopback socket that the test reads from.
        gateway.Start((IPEndPoint)radio.Client.LocalEndPoint!, null);
        await using var clientAdapter = new TunnelEnvelopeChannelAdapter(clientEnd);
        await using var client = new ClientTxBridge(sessionId, sessionId, clientAdapter, config) { ControlTxEnabled = true };
        // Only the client holds a grant at this point, so the gateway must refuse packet 1 with
        // 6440.
        await client.GrantAuthorizationAsync(TxAuthorization.DefaultExtra(sessionId, "W1AW"));

        await client.SendTxPacketAsync(TxPacket(sessionId, 1));
        var refused = await billing.Blocked.Reader.ReadAsync().AsTask().WaitAsync(Timeout);
        Assert.Equal((6440, "No TX authorization"), (refused.BlockReasonCode, refused.BlockDetail));

        // Once the gateway has its own grant, packet 2 gets through; the first payload byte
        // identifies which packet arrived.
        await gateway.GrantAuthorizationAsync(TxAuthorization.DefaultExtra(sessionId, "W1AW"));
        await client.SendTxPacketAsync(TxPacket(sessionId, 2));
        Assert.Equal(2, (await radio.ReceiveAsync().WaitAsync(Timeout)).Buffer[0]);
    }

    /// <summary>A VITA-49 packet with a stream ID and class ID (type 3, C bit).</summary>
    private static byte[] Vita(ushort classCode, uint streamId)
    {
        // Starts from 64 zero bytes, and the size field at bytes 2–3 is left at zero.
        var packet = new byte[64];
        packet[0] = 0x38;
        // Stream id at bytes 4–7, big-endian.
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), streamId);
        // Bytes 8–11 hold a fixed value, identical in every packet built here.
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), 0x00001C2D);
        // Class code at bytes 14–15, big-endian; together with the stream id it tells meter
        // packets from audio packets.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(14), classCode);
        return packet;
    }

    /// <summary>
    /// Four-byte payload whose first byte marks which send it came from.
    /// </summary>
    private static UdpDatagramEnvelope TxPacket(Guid sessionId, byte marker) => new()
    {
        SessionId = sessionId,
        Direction = UdpDirection.ClientToGateway,
        DestinationAddress = IPAddress.Loopback,
        DestinationPort = 4991,
        Payload = [marker, 0, 0, 0]
    };
}
