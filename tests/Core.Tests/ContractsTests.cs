/*
 * Checks the connectivity-plane contracts and buffering helpers, with each test building its own
 * inputs and sharing no state. The UDP datagram envelope must survive a byte round trip, both
 * plain and pooled, and must refuse truncated or altered bytes. NAT probe requests and responses
 * must carry a nonce and an observed IPv4 endpoint. Receive-port policies, the jitter buffer and
 * the stream pacer are checked at their limits and at end of stream, and ICE credentials made in a
 * burst must differ. RxDatagram supplies a minimal gateway-to-client datagram that the port-policy
 * test varies only by destination port.
 */
using System.Net;
using ConnectivityPlane.Contracts;

namespace Core.Tests;

public class ContractsTests
{
    [Fact]
    public void DatagramEnvelopeRoundTrips()
    {
        var envelope = UdpDatagramEnvelope.CreateDiscoveryRequest(
            Guid.NewGuid(),
            new IPEndPoint(IPAddress.Parse("10.1.2.3"), 4992),
            new IPEndPoint(IPAddress.Parse("192.0.2.7"), 5001),
            [1, 2, 3, 4, 5]);

        Assert.True(UdpDatagramEnvelope.TryParse(envelope.ToBytes(), out var parsed));
        Assert.Equal(envelope.SessionId, parsed!.SessionId);
        Assert.Equal(UdpDirection.ClientToGateway, parsed.Direction);
        Assert.Equal(envelope.SourceAddress, parsed.SourceAddress);
        Assert.Equal(4992, parsed.SourcePort);
        Assert.Equal(envelope.DestinationAddress, parsed.DestinationAddress);
        Assert.Equal(5001, parsed.DestinationPort);
        Assert.Equal(envelope.TimestampMs, parsed.TimestampMs);
        Assert.Equal(envelope.Payload, parsed.Payload);

        // The pooled form hands back an array that the test returns to ArrayPool<byte>.Shared,
        // together with the envelope's length. A rented array can be longer than asked for, so
        // only the first length bytes are compared with ToBytes.
        var (pooled, length) = envelope.ToBytesPooled();
        Assert.Equal(envelope.ToBytes(), pooled.AsSpan(0, length).ToArray());
        System.Buffers.ArrayPool<byte>.Shared.Return(pooled);
    }

    [Fact]
    public void DatagramEnvelopeRefusesTruncatedOrForeignData()
    {
        var bytes = UdpDatagramEnvelope.CreateRadioAnnouncement(
            Guid.NewGuid(), new IPEndPoint(IPAddress.Loopback, 4992), new IPEndPoint(IPAddress.Loopback, 4992), new byte[10]).ToBytes();

        // Dropping a single trailing byte must be enough for TryParse to refuse, so a ten-byte
        // payload cut to nine is not read as a shorter envelope.
        Assert.False(UdpDatagramEnvelope.TryParse(bytes.AsSpan(0, bytes.Length - 1), out _));
        // With the length left intact, changing only the first byte to 2 must also be refused; the
        // test treats such bytes as foreign data.
        bytes[0] = 2;
        Assert.False(UdpDatagramEnvelope.TryParse(bytes, out _));
    }

    [Fact]
    public void NatProbeResponseCarriesObservedEndpoint()
    {
        var nonce = Guid.NewGuid().ToByteArray();
        var request = new byte[NatProbeProtocol.RequestSize];
        // A request carries the message type and the nonce but no endpoint, so reading an observed
        // endpoint from it must fail even though IsProbe accepts it.
        NatProbeProtocol.WriteRequest(request, NatProbeProtocol.MessageType.Request, nonce);
        Assert.True(NatProbeProtocol.IsProbe(request));
        Assert.False(NatProbeProtocol.TryReadObservedEndpoint(request, out _));

        var echoed = new byte[NatProbeProtocol.NonceLength];
        // The nonce is read back out of the request into a NonceLength buffer and echoed in the
        // response, which is the order a responder follows.
        Assert.True(NatProbeProtocol.TryReadNonce(request, echoed));
        var response = new byte[NatProbeProtocol.ResponseSize];
        NatProbeProtocol.WriteResponse(response, echoed, new IPEndPoint(IPAddress.Parse("203.0.113.5"), 40123));

        Assert.True(NatProbeProtocol.TryReadObservedEndpoint(response, out var observed));
        Assert.Equal(new IPEndPoint(IPAddress.Parse("203.0.113.5"), 40123), observed);
        // Bytes that begin with a different tag must not count as a probe.
        Assert.False(NatProbeProtocol.IsProbe("RFXQ....................."u8));
        // Writing a response for an IPv6 endpoint must throw ArgumentException, so the response
        // supports only IPv4 observed endpoints.
        Assert.Throws<ArgumentException>(() =>
            NatProbeProtocol.WriteResponse(new byte[NatProbeProtocol.ResponseSize], echoed, new IPEndPoint(IPAddress.IPv6Loopback, 1)));
    }

    /// <summary>
    /// Only the session, direction, destination and a 100-byte payload are set; the source address
    /// and port keep their defaults.
    /// </summary>
    private static UdpDatagramEnvelope RxDatagram(ushort port) => new()
    {
        SessionId = Guid.NewGuid(),
        Direction = UdpDirection.GatewayToClient,
        DestinationAddress = IPAddress.Loopback,
        DestinationPort = port,
        Payload = new byte[100],
    };

    [Fact]
    public void RxPortPoliciesHoldTheirPortsAndRates()
    {
        var meter = new FlexMeterPortPolicy(FlexMeterConfig.Default);
        // Each round sends one datagram to port 4993 and one to port 4996, for RateLimitPps
        // rounds, and every datagram must pass. With a limit of 100, for example, that is 200
        // accepted packets, 100 per port.
        for (var i = 0; i < FlexMeterConfig.Default.RateLimitPps; i++)
        {
            Assert.True(meter.ValidatePacket(RxDatagram(4993)).IsValid);
            Assert.True(meter.ValidatePacket(RxDatagram(4996)).IsValid);
        }

        var fft = new FlexFFTPortPolicy(FlexFFTConfig.Default);
        Assert.True(fft.ValidatePacket(RxDatagram(FlexFFTConfig.DefaultFFTPort)).IsValid);
        // Port 5000 is not a port the FFT policy holds, so it is refused with the UnsupportedPort
        // reason code.
        Assert.Equal(ReasonCodes.FlexFFT.UnsupportedPort, fft.ValidatePacket(RxDatagram(5000)).ReasonCode);
    }

    [Fact]
    public async Task JitterBufferReleasesWhatIsLeftWhenWritingEnds()
    {
        // Priming wants three packets but only one arrives before Complete. The test expects
        // Complete to release that packet anyway, and then DequeueAsync to return null once the
        // buffer is drained.
        var buffer = new JitterBuffer<string>(primeCount: 3, maxPackets: 10, RxDropPolicy.DropOldest);
        buffer.TryEnqueue("a", 0);
        buffer.Complete();

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // The 2-second token bounds each wait, so a buffer that keeps holding the packet for
        // priming fails through cancellation rather than hanging the run.
        Assert.Equal("a", await Task.Run(() => buffer.DequeueAsync(cts.Token).AsTask()));
        Assert.Null(await buffer.DequeueAsync(cts.Token));
    }

    [Fact]
    public async Task PacerConcealsAnUnderrunOnceNotForever()
    {
        await using var pacer = new VitaStreamPacer<string>(prefillMs: 10, packetIntervalMs: 10, maxBufferMs: 100, _ => 1);
        pacer.TryEnqueue("last");

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // With one packet queued, the first dequeue returns it and the second repeats it to fill
        // the gap where no new packet arrived.
        Assert.Equal("last", await pacer.DequeueAsync(cts.Token));
        Assert.Equal("last", await pacer.DequeueAsync(cts.Token));
        using var quiet = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        // A third dequeue must not repeat the packet again: within 300 ms the pacer returns null,
        // so an underrun is concealed once rather than indefinitely.
        Assert.Null(await pacer.DequeueAsync(quiet.Token));
    }

    [Fact]
    public void IceCredentialsDifferWhenMadeTogether()
    {
        // Fifty credentials made back to back must all have distinct eight-character username
        // fragments.
        var credentials = Enumerable.Range(0, 50).Select(_ => IceCredentials.Generate()).ToList();
        Assert.Equal(50, credentials.Select(c => c.UsernameFragment).Distinct().Count());
        Assert.All(credentials, c => Assert.Equal(8, c.UsernameFragment.Length));
    }
}
