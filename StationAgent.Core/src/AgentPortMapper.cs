using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel;
using ConnectivityPlane.Tunnel.Crypto;
using ConnectivityPlane.UPnP;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace StationAgent.Core;

/// <summary>
/// Tries to give the station a publicly reachable address so remote clients can talk to it
/// directly instead of relaying through the cloud for their whole session.
///
/// <para>A consumer router will normally hand us its WAN address as a 100.64.0.0/10, a 10.x
/// or a 192.168.x address, which means that it is ITSELF behind NAT and nothing from the
/// internet can reach it no matter what the control plane thinks. When that is so this
/// deliberately yields <see langword="null"/>: advertising the private address instead
/// would be actively misleading in a way that is hard to spot, because it works perfectly
/// from the same network. The relay floor is what keeps those stations usable.</para>
///
/// <para>Only the UDP data plane is mapped.</para>
/// </summary>
public sealed class AgentPortMapper : IAsyncDisposable
{
    private readonly ILogger<AgentPortMapper> _logger;
    private readonly UpnpService _upnp;
    /// <summary>
    /// Serialises TryMapAsync and the renewal so the mapping, external address and port are only
    /// ever written by one call at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private UpnpPortMapping? _mapping;
    private IPAddress? _externalAddress;
    private int _internalPort;

    // Renew well before the lease runs out so a renewal failure still leaves time to retry
    // rather than the mapping silently disappearing mid-QSO.
    private static readonly TimeSpan RenewalMargin = TimeSpan.FromMinutes(15);

    /// <param name="searchEndpoint">Where the router search is sent; null keeps the SSDP multicast group.</param>
    public AgentPortMapper(ILoggerFactory loggerFactory, string? searchEndpoint = null)
    {
        _logger = loggerFactory.CreateLogger<AgentPortMapper>();
        var options = new UpnpOptions { ApplicationName = "RemoteFlex Station Agent" };
        options.SearchEndpoint = searchEndpoint ?? options.SearchEndpoint;
        _upnp = new UpnpService(
            loggerFactory.CreateLogger<UpnpService>(),
            Options.Create(options));
    }

    /// <summary>The endpoint to advertise, or <see langword="null"/> to advertise nothing.</summary>
    public async Task<AgentEndpoint?> TryMapAsync(int port, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Stored before discovery so a later renewal maps the same port even though this call
            // may still return null.
            _internalPort = port;
            var discovery = await _upnp.DiscoverAsync(ct);
            if (!discovery.Found || discovery.Device is null)
            {
                _logger.LogInformation(
                    "No UPnP gateway found ({Reason}) — advertising LAN candidates only, so remote clients will use the cloud relay",
                    discovery.ErrorMessage ?? "no device responded");
                return null;
            }

            // The address the device reported during discovery wins; the router is only queried
            // separately when it reported none.
            var external = discovery.Device.ExternalAddress ?? await _upnp.GetExternalAddressAsync(ct);
            if (external is null)
            {
                _logger.LogWarning("UPnP gateway found but it reported no external address");
                return null;
            }

            // Checked before any mapping is created, so a station behind carrier-grade NAT never
            // holds a mapping that would need releasing.
            if (IsPrivate(external))
            {
                // Double NAT: the router above us is NATting too. Mapping here would succeed
                // locally but still be unreachable, advertising it would be a lie.
                _logger.LogWarning(
                    "Router's external address {Address} is itself private (carrier-grade NAT). No public candidate advertised; remote clients will use the cloud relay.",
                    external);
                return null;
            }

            return await MapInternalAsync(external, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from this catch and reaches the caller; every other failure
            // degrades to "no public candidate".
            _logger.LogWarning(ex, "UPnP port mapping failed — continuing with LAN candidates only");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Renew shortly before expiry. Returns the refreshed endpoint when the mapping was
    /// renewed, so the caller can push an <c>endpoint-changed</c> and stop advertising a
    /// dead port.
    /// </summary>
    public async Task<AgentEndpoint?> RenewIfNeededAsync(CancellationToken ct = default)
    {
        // Read without the gate as a cheap early exit; nothing is mapped yet, or the last mapping
        // was released.
        if (_mapping is null || _externalAddress is null)
            return null;
        // A lease without an expiry renews on every call. A lease ending in 60 minutes is left
        // alone for the first 45, then renewed.
        if (_mapping.ExpiresAt is { } expiry && DateTimeOffset.UtcNow < expiry - RenewalMargin)
            return null;

        await _gate.WaitAsync(ct);
        try
        {
            _logger.LogInformation("Renewing UPnP mapping for port {Port}", _internalPort);
            // Reuses the external address recorded when the mapping was made; the router is not
            // asked for it again.
            return await MapInternalAsync(_externalAddress, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "UPnP mapping renewal failed; the public candidate may stop working");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        var mapping = _mapping;
        // Cleared before the delete, so a renewal that runs afterwards returns early instead of
        // re-creating the mapping.
        _mapping = null;
        if (mapping is not null)
        {
            try
            {
                // The default token means the release cannot be cancelled part-way.
                await _upnp.DeleteMappingAsync(mapping, default);
                _logger.LogInformation("Released UPnP mapping for port {Port}", mapping.InternalPort);
            }
            catch (Exception ex)
            {
                // Only Debug level, because the router drops the mapping by itself once the lease
                // ends.
                _logger.LogDebug(ex, "Could not release UPnP mapping; it will expire on its own");
            }
        }
        // Disposed only after the delete, which still needs the service.
        await _upnp.DisposeAsync();
        _gate.Dispose();
    }

    private async Task<AgentEndpoint?> MapInternalAsync(IPAddress external, CancellationToken ct)
    {
        // Asks for the same external and internal port, but the endpoint advertises the external
        // port the router actually returned.
        var result = await _upnp.CreateMappingAsync(new UpnpPortMappingRequest
        {
            InternalPort = _internalPort,
            ExternalPort = _internalPort,
            Protocol = ProtocolType.Udp,
            Description = "RemoteFlex Station Agent",
        }, ct);

        // On refusal the previous mapping and address stay as they were, so renewal keeps working
        // from them.
        if (!result.Success || result.Mapping is null)
        {
            _logger.LogWarning(
                "Router refused the UPnP mapping for UDP {Port}: {Error}",
                _internalPort, result.ErrorMessage ?? "unknown error");
            return null;
        }

        _mapping = result.Mapping;
        _externalAddress = external;
        _logger.LogInformation(
            "UPnP mapping active: {External}:{ExternalPort} -> local UDP {InternalPort}. Remote clients can now connect directly.",
            external, result.Mapping.ExternalPort, result.Mapping.InternalPort);

        return new AgentEndpoint
        {
            Address = external.ToString(),
            Port = (ushort)result.Mapping.ExternalPort,
            Transport = "Udp",
        };
    }

    /// <summary>
    /// Private *and* not globally routable. CGN (100.64.0.0/10), loopback and link-local are
    /// included deliberately.
    /// </summary>
    private static bool IsPrivate(IPAddress address)
    {
        // Anything that is not IPv4, IPv6 included, is never treated as private and goes on to be
        // mapped.
        if (address.AddressFamily != AddressFamily.InterNetwork)
            return false; // only IPv4 addresses are checked
        var octets = address.GetAddressBytes();
        return octets[0] switch
        {
            10 => true,
            127 => true,
            172 => octets[1] is >= 16 and <= 31,
            192 => octets[1] == 168,
            169 => octets[1] == 254,
            100 => octets[1] is >= 64 and <= 127,
            _ => false,
        };
    }
}
