/*
 * Runs UpnpService against a RouterStub on loopback by pointing the service's search endpoint at
 * the stub's SSDP port. One test goes through discovery, creating a UDP mapping, reading the
 * external address and deleting the mapping. It checks both the stub's mapping table and the
 * service's status. The other test aims the search at a bound UDP socket that never replies, and
 * expects discovery and mapping to report failure rather than throw.
 */
using System.Net;
using System.Net.Sockets;
using ConnectivityPlane.UPnP;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Router;

namespace Upnp.Tests;

public class UpnpServiceTests
{
    /// <summary>
    /// Only the search endpoint is overridden, given as an "IP:port" string on 127.0.0.1.
    /// </summary>
    private static UpnpService CreateService(int searchPort) =>
        new(NullLogger<UpnpService>.Instance, Options.Create(new UpnpOptions { SearchEndpoint = $"127.0.0.1:{searchPort}" }));

    [Fact]
    public async Task MapsReadsAndDeletesPortOnRouter()
    {
        await using var router = await RouterStub.StartAsync();
        await using var upnp = CreateService(router.SsdpPort);

        var discovery = await upnp.DiscoverAsync();
        Assert.True(discovery.Found, discovery.ErrorMessage);
        Assert.Equal(router.ExternalAddress, discovery.Device!.ExternalAddress);

        var created = await upnp.CreateMappingAsync(new UpnpPortMappingRequest
        {
            InternalPort = 4991, ExternalPort = 14991, Protocol = ProtocolType.Udp, Description = "FlexRadio TX Audio",
        });
        Assert.True(created.Success, created.ErrorMessage);
        // The stub keys mappings by protocol name and external port and records the lease as 3600.
        // A 3600-second lease is why ExpiresAt must land more than 59 minutes ahead.
        Assert.Equal(new RouterStub.Mapping("127.0.0.1", 4991, "FlexRadio TX Audio", 3600), router.Mappings[("UDP", 14991)]);
        Assert.True(created.Mapping!.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(59));
        Assert.Equal(1, upnp.GetStatus().MappedPortCount);

        Assert.Equal(router.ExternalAddress, await upnp.GetExternalAddressAsync());

        await upnp.DeleteMappingAsync(created.Mapping);
        Assert.Empty(router.Mappings);
        Assert.False(upnp.GetStatus().HasActiveMappings);

        // The router's fault for a mapping it no longer holds reaches the caller.
        var fault = await Assert.ThrowsAsync<InvalidOperationException>(() => upnp.DeleteMappingAsync(created.Mapping));
        // Only checks that the router's fault code appears in the exception message.
        Assert.Contains("714", fault.Message);
    }

    [Fact]
    public async Task ReportsNoDeviceWhenNothingAnswers()
    {
        // Binding port 0 on loopback gives a port where searches arrive but nothing ever answers.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await using var upnp = CreateService(((IPEndPoint)silent.Client.LocalEndPoint!).Port);

        var discovery = await upnp.DiscoverAsync();

        Assert.False(discovery.Found);
        Assert.NotNull(discovery.ErrorMessage);
        Assert.False(upnp.GetStatus().IsAvailable);
        // Without a discovered device, CreateMappingAsync returns an unsuccessful result rather
        // than throwing.
        Assert.False((await upnp.CreateMappingAsync(new UpnpPortMappingRequest { InternalPort = 4992, ExternalPort = 4992 })).Success);
    }
}
