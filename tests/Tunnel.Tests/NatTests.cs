/*
 * Tests reflexive endpoint discovery against a loopback reflector that answers a probe with the
 * sender's address, and endpoint parsing for punch targets.
 */
using System.Net;
using System.Net.Sockets;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Nat;
using ConnectivityPlane.Tunnel.Transport;

namespace Tunnel.Tests;

public class NatTests
{
    [Fact]
    public async Task ProbeAnsweredByReflectorGivesObservedEndpoint()
    {
        using var reflector = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var answering = Task.Run(async () =>
        {
            // The reflector copies the probe's nonce into a response carrying the probe's source
            // endpoint.
            var request = await reflector.ReceiveAsync();
            var nonce = new byte[NatProbeProtocol.NonceLength];
            NatProbeProtocol.TryReadNonce(request.Buffer, nonce);
            var response = new byte[NatProbeProtocol.ResponseSize];
            NatProbeProtocol.WriteResponse(response, nonce, request.RemoteEndPoint);
            await reflector.SendAsync(response, request.RemoteEndPoint);
        });

        await using var transport = new UdpTransport();
        transport.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var discovery = new ReflexiveEndpointDiscovery(transport);
        using var pumpCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The test reads the transport itself and hands the one reply to discovery.
        var pump = Task.Run(async () =>
        {
            var buffer = new byte[2048];
            var received = await transport.ReceiveAsync(buffer, pumpCts.Token);
            return discovery.TryHandleResponse(buffer.AsSpan(0, received.BytesReceived));
        });

        // Up to three probes go to the reflector. The 5 s token bounds both discovery and the
        // pump.
        var observed = await discovery.DiscoverAsync(reflector.Client.LocalEndPoint!, attempts: 3, ct: pumpCts.Token);

        // On loopback nothing rewrites addresses, so the observed endpoint is the transport's own.
        Assert.Equal(transport.LocalEndPoint, observed);
        Assert.True(await pump);
        await answering;
    }

    [Theory]
    [InlineData("203.0.113.4:51820", true)]
    [InlineData("203.0.113.4", false)]
    [InlineData("relay.example:3478", false)]
    public void PunchTargetMustBeAddressAndPort(string value, bool parses)
    {
        // Parsing needs an IP address with a port; a bare address or a host name fails. The out
        // endpoint is null exactly when parsing fails.
        Assert.Equal(parses, NatPuncher.TryParseEndpoint(value, out var endpoint));
        Assert.Equal(parses, endpoint is not null);
    }
}
