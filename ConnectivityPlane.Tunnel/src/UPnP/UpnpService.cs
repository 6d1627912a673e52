/*
 * Maps router ports through UPnP. DiscoverAsync must run first: it sends an SSDP search, takes the
 * first answer whose device description offers a WAN connection service, works out the local
 * address the router sees, and asks for the external address. CreateMappingAsync and
 * DeleteMappingAsync issue SOAP actions against that device through SoapAsync and track accepted
 * mappings by external port and protocol. DisposeAsync then removes those mappings from the
 * router. Device, addresses, status text and mappings are shared state guarded by one lock, and
 * each state change goes through SetStatus, which raises StatusChanged with a fresh snapshot.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ConnectivityPlane.UPnP;

/// <summary>
/// UPnP client for the internet gateway device: SSDP search, device description and the WAN
/// connection service's SOAP actions (GetExternalIPAddress, AddPortMapping, DeletePortMapping).
/// Mappings still held on dispose are removed from the router.
/// </summary>
public sealed class UpnpService : IUpnpService, IAsyncDisposable
{
    private const string SearchTarget = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";

    /// <summary>
    /// Devices answer within the search's MX (2 s); one more second covers the round trip.
    /// </summary>
    private static readonly TimeSpan SearchTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// ReadDeviceAsync takes the first matching service in document order, not in this array's
    /// order.
    /// </summary>
    private static readonly string[] WanServiceTypes =
    {
        "urn:schemas-upnp-org:service:WANIPConnection:2",
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    };

    private static readonly XNamespace SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

    private readonly ILogger<UpnpService> _logger;
    private readonly UpnpOptions _options;
    /// <summary>
    /// This 10-second limit bounds both the description fetch and every SOAP call.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Keyed by external port and protocol, so mapping 50000/UDP twice leaves one entry whose lease
    /// time is refreshed.
    /// </summary>
    private readonly Dictionary<(int Port, ProtocolType Protocol), UpnpPortMapping> _mappings = new();
    private readonly object _lock = new();

    private UpnpDevice? _device;
    /// <summary>
    /// Set during discovery and sent as NewInternalClient on every mapping.
    /// </summary>
    private IPAddress? _localAddress;
    private IPAddress? _externalAddress;
    private string? _statusMessage;

    public event EventHandler<UpnpStatus>? StatusChanged;

    public UpnpService(ILogger<UpnpService> logger, IOptions<UpnpOptions> options)
    {
        _logger = logger;
        _options = options.Value;
        _statusMessage = _options.Enabled ? "Not started" : "Disabled";
    }

    public UpnpStatus GetStatus()
    {
        lock (_lock)
        {
            return new UpnpStatus
            {
                IsEnabled = _options.Enabled,
                IsAvailable = _device is not null,
                HasActiveMappings = _mappings.Count > 0,
                MappedPortCount = _mappings.Count,
                PublicIpAddress = _externalAddress,
                StatusMessage = _statusMessage,
            };
        }
    }

    public async Task<UpnpDiscoveryResult> DiscoverAsync(CancellationToken ct = default)
    {
        // Parsed as a literal address and port; a host name throws here, outside the try below.
        var target = IPEndPoint.Parse(_options.SearchEndpoint);
        var search = Encoding.ASCII.GetBytes(
            "M-SEARCH * HTTP/1.1\r\n" +
            $"HOST: {target}\r\n" +
            "MAN: \"ssdp:discover\"\r\n" +
            "MX: 2\r\n" +
            $"ST: {SearchTarget}\r\n\r\n");

        SetStatus("Searching for a UPnP gateway");
        using var udp = new UdpClient(target.AddressFamily);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 3-second deadline bounds waiting for answers and fetching descriptions. The
        // external-address query uses only the caller's token and the HTTP timeout.
        timeout.CancelAfter(SearchTimeout);

        string error;
        try
        {
            // Sent twice: SSDP runs over UDP and a single search may be lost.
            for (var i = 0; i < 2; i++)
                await udp.SendAsync(search, target, ct);

            while (true)
            {
                // Answers are tried one by one. One with no usable LOCATION or WAN service is
                // skipped, and the loop keeps waiting until the deadline.
                var response = await udp.ReceiveAsync(timeout.Token);
                var device = await ReadDeviceAsync(Encoding.ASCII.GetString(response.Buffer), timeout.Token);
                if (device is null)
                    continue;

                using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends nothing; it only picks the local address that
                    // routes to the router, which is the internal client of every mapping.
                    probe.Connect(device.ControlUrl.DnsSafeHost, device.ControlUrl.Port);
                    _localAddress = ((IPEndPoint)probe.LocalEndPoint!).Address;
                }

                IPAddress? external = null;
                // A device that will not report its external address is still accepted, with that
                // address left null.
                try
                {
                    external = await QueryExternalAddressAsync(device, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _logger.LogDebug(ex, "UPnP gateway did not report its external address");
                }

                device = device with { ExternalAddress = external };
                lock (_lock)
                {
                    _device = device;
                    _externalAddress = external;
                }
                _logger.LogInformation("UPnP gateway found at {ControlUrl}, external address {External}",
                    device.ControlUrl, external);
                SetStatus("UPnP gateway found");
                return new UpnpDiscoveryResult(true, device, null);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            error = $"no internet gateway device answered within {SearchTimeout.TotalSeconds:0} s";
        }
        catch (SocketException ex)
        {
            error = ex.Message;
        }

        // A failed search forgets any earlier device, so CreateMappingAsync afterwards reports no
        // gateway.
        lock (_lock)
            _device = null;
        SetStatus("No UPnP gateway found");
        return new UpnpDiscoveryResult(false, null, error);
    }

    public async Task<UpnpMappingResult> CreateMappingAsync(UpnpPortMappingRequest request, CancellationToken ct = default)
    {
        // Requires a successful DiscoverAsync; no SOAP call is made otherwise.
        var device = _device;
        if (device is null)
            return new UpnpMappingResult(false, null, "no UPnP gateway discovered");

        // Minutes become seconds: 60 gives 3600. A negative setting is clamped to 0, which
        // requests a permanent mapping and leaves ExpiresAt null.
        var lease = Math.Max(0, _options.MappingLifetimeMinutes) * 60;
        try
        {
            // The empty NewRemoteHost is the UPnP wildcard for any remote host. NewInternalClient
            // is empty if discovery found no local address.
            await SoapAsync(device, "AddPortMapping", ct,
                ("NewRemoteHost", ""),
                ("NewExternalPort", request.ExternalPort.ToString()),
                ("NewProtocol", ProtocolName(request.Protocol)),
                ("NewInternalPort", request.InternalPort.ToString()),
                ("NewInternalClient", _localAddress?.ToString() ?? ""),
                ("NewEnabled", "1"),
                ("NewPortMappingDescription",
                    string.IsNullOrEmpty(request.Description) ? _options.ApplicationName : request.Description),
                ("NewLeaseDuration", lease.ToString()));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Router refusals and transport errors come back as a failed result instead of an
            // exception; the caller's cancellation still propagates.
            return new UpnpMappingResult(false, null, ex.Message);
        }

        var mapping = new UpnpPortMapping
        {
            InternalPort = request.InternalPort,
            ExternalPort = request.ExternalPort,
            Protocol = request.Protocol,
            ExpiresAt = lease > 0 ? DateTimeOffset.UtcNow.AddSeconds(lease) : null,
        };
        // Recorded only after the router accepted; the same port and protocol replace the earlier
        // entry.
        lock (_lock)
            _mappings[(mapping.ExternalPort, mapping.Protocol)] = mapping;
        SetStatus($"{GetStatus().MappedPortCount} port(s) mapped");
        return new UpnpMappingResult(true, mapping, null);
    }

    /// <summary>
    /// Removes a port mapping; throws when the router refuses.
    /// </summary>
    public async Task DeleteMappingAsync(UpnpPortMapping mapping, CancellationToken ct = default)
    {
        var device = _device ?? throw new InvalidOperationException("no UPnP gateway discovered");
        // If the router refuses, the exception propagates before the entry is removed, so it stays
        // tracked.
        await SoapAsync(device, "DeletePortMapping", ct,
            ("NewRemoteHost", ""),
            ("NewExternalPort", mapping.ExternalPort.ToString()),
            ("NewProtocol", ProtocolName(mapping.Protocol)));

        lock (_lock)
            _mappings.Remove((mapping.ExternalPort, mapping.Protocol));
        SetStatus($"{GetStatus().MappedPortCount} port(s) mapped");
    }

    public async Task<IPAddress?> GetExternalAddressAsync(CancellationToken ct = default)
    {
        var device = _device;
        if (device is null)
            return null;

        // Unlike during discovery, failures of this query propagate to the caller.
        var external = await QueryExternalAddressAsync(device, ct);
        lock (_lock)
            _externalAddress = external;
        // Rewrites the same message so StatusChanged fires with the new public address.
        SetStatus(_statusMessage);
        return external;
    }

    public async ValueTask DisposeAsync()
    {
        UpnpPortMapping[] remaining;
        // Copied under the lock because DeleteMappingAsync removes entries from the dictionary
        // while this loop runs.
        lock (_lock)
            remaining = _mappings.Values.ToArray();

        foreach (var mapping in remaining)
        {
            try
            {
                // Each mapping is removed on its own; a refusal is logged and the rest are still
                // attempted.
                await DeleteMappingAsync(mapping);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not remove UPnP mapping {Port}; it expires with its lease", mapping.ExternalPort);
            }
        }

        // Disposed last because the deletions above send their requests through it.
        _http.Dispose();
    }

    /// <summary>
    /// Reads the LOCATION of an SSDP answer and finds the WAN connection service in the device
    /// description there; null when the answer or description holds none.
    /// </summary>
    private async Task<UpnpDevice?> ReadDeviceAsync(string answer, CancellationToken ct)
    {
        // The first LOCATION header, matched case-insensitively; a missing header gives null and
        // fails the check below.
        var location = answer.Split("\r\n")
            .Where(line => line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))
            .Select(line => line["LOCATION:".Length..].Trim())
            .FirstOrDefault();
        if (!Uri.TryCreate(location, UriKind.Absolute, out var locationUri))
            return null;

        try
        {
            var description = XDocument.Parse(await _http.GetStringAsync(locationUri, ct));
            var urlBase = description.Descendants().FirstOrDefault(e => e.Name.LocalName == "URLBase")?.Value;
            // A relative controlURL is resolved against URLBase when the description gives an
            // absolute one, otherwise against the location URL: "/ctl/IPConn" takes the location's
            // scheme, host and port.
            var baseUri = Uri.TryCreate(urlBase, UriKind.Absolute, out var u) ? u : locationUri;

            var service = description.Descendants()
                .Where(e => e.Name.LocalName == "service")
                .Select(e => (
                    Type: e.Elements().FirstOrDefault(c => c.Name.LocalName == "serviceType")?.Value.Trim(),
                    Control: e.Elements().FirstOrDefault(c => c.Name.LocalName == "controlURL")?.Value.Trim()))
                .FirstOrDefault(s => WanServiceTypes.Contains(s.Type) && !string.IsNullOrEmpty(s.Control));

            // When nothing matches, FirstOrDefault yields a tuple with a null Type, which signals
            // that no WAN service was found.
            return service.Type is null
                ? null
                : new UpnpDevice { ControlUrl = new Uri(baseUri, service.Control), ServiceType = service.Type };
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "Skipping UPnP device description at {Location}", locationUri);
            return null;
        }
    }

    private async Task<IPAddress?> QueryExternalAddressAsync(UpnpDevice device, CancellationToken ct)
    {
        var response = await SoapAsync(device, "GetExternalIPAddress", ct);
        var value = response.Elements().FirstOrDefault(e => e.Name.LocalName == "NewExternalIPAddress")?.Value;
        // A missing or unparsable NewExternalIPAddress gives null rather than an error.
        return IPAddress.TryParse(value, out var address) ? address : null;
    }

    /// <summary>
    /// Calls one action of the WAN connection service and returns its response element; a SOAP
    /// fault becomes an exception carrying the UPnP error code and description.
    /// </summary>
    private async Task<XElement> SoapAsync(
        UpnpDevice device, string action, CancellationToken ct, params (string Name, string Value)[] arguments)
    {
        // The service type serves as the XML namespace of the action element, written with the u
        // prefix.
        XNamespace service = device.ServiceType;
        var envelope = new XElement(SoapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", SoapNs),
            new XAttribute(SoapNs + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
            new XElement(SoapNs + "Body",
                new XElement(service + action,
                    new XAttribute(XNamespace.Xmlns + "u", service),
                    arguments.Select(a => new XElement(a.Name, a.Value)))));

        using var request = new HttpRequestMessage(HttpMethod.Post, device.ControlUrl)
        {
            Content = new StringContent(
                "<?xml version=\"1.0\"?>" + envelope.ToString(SaveOptions.DisableFormatting),
                Encoding.UTF8, "text/xml"),
        };
        // The header value is the quoted service type and action joined by '#'.
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{device.ServiceType}#{action}\"");

        using var response = await _http.SendAsync(request, ct);
        // The body is parsed before the status check so a SOAP fault's detail can be read; a body
        // that is not XML throws here.
        var body = XDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!response.IsSuccessStatusCode)
        {
            string? Detail(string name) => body.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            // TrimEnd drops the trailing space when the fault carries no errorCode or
            // errorDescription.
            throw new InvalidOperationException(
                $"{action} refused by the router: UPnP error {Detail("errorCode")} {Detail("errorDescription")}".TrimEnd());
        }

        // A success response without an element named after the action plus "Response" throws.
        return body.Descendants().First(e => e.Name.LocalName == action + "Response");
    }

    /// <summary>
    /// Any protocol other than TCP is sent as UDP.
    /// </summary>
    private static string ProtocolName(ProtocolType protocol) => protocol == ProtocolType.Tcp ? "TCP" : "UDP";

    private void SetStatus(string? message)
    {
        lock (_lock)
            _statusMessage = message;
        // Raised outside the lock with a new snapshot; handlers run on the calling thread.
        StatusChanged?.Invoke(this, GetStatus());
    }
}
