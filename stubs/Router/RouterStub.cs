// Stands in for the home router: a UPnP internet gateway device (SSDP answer, device description, WANIPConnection SOAP actions) on 127.0.0.1.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Router;

/// <summary>
/// Answers SSDP searches on a UDP port of 127.0.0.1, serves the device description over HTTP and
/// performs GetExternalIPAddress, AddPortMapping and DeletePortMapping on an in-memory table.
/// </summary>
public sealed class RouterStub : IAsyncDisposable
{
    private const string DeviceType = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";
    private const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Device = "urn:schemas-upnp-org:device-1-0";

    private readonly WebApplication _app;
    private readonly UdpClient _ssdp;
    private Task _ssdpLoop = Task.CompletedTask;

    /// <summary>Port mappings by protocol ("TCP"/"UDP") and external port.</summary>
    public ConcurrentDictionary<(string Protocol, int ExternalPort), Mapping> Mappings { get; } = new();

    public IPAddress ExternalAddress { get; }
    public int SsdpPort => ((IPEndPoint)_ssdp.Client.LocalEndPoint!).Port;
    public Uri DescriptionUrl => new(new Uri(_app.Urls.First()), "/rootDesc.xml");

    public sealed record Mapping(string InternalClient, int InternalPort, string Description, int LeaseSeconds);

    private RouterStub(WebApplication app, UdpClient ssdp, IPAddress externalAddress)
    {
        _app = app;
        _ssdp = ssdp;
        ExternalAddress = externalAddress;
    }

    /// <summary>Starts the router; port 0 lets the OS pick.</summary>
    public static async Task<RouterStub> StartAsync(int ssdpPort = 0, int httpPort = 0, string externalAddress = "203.0.113.7")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{httpPort}");
        var app = builder.Build();
        var router = new RouterStub(app, new UdpClient(new IPEndPoint(IPAddress.Loopback, ssdpPort)), IPAddress.Parse(externalAddress));
        app.MapGet("/rootDesc.xml", () => Results.Text(DescriptionXml(), "text/xml"));
        app.MapPost("/ctl/IPConn", async (HttpRequest request) =>
            router.Control(await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted)));
        await app.StartAsync();
        router._ssdpLoop = router.AnswerSearchesAsync();
        return router;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        _ssdp.Dispose();
        await _ssdpLoop;
        await _app.DisposeAsync();
    }

    private async Task AnswerSearchesAsync()
    {
        while (true)
        {
            UdpReceiveResult search;
            try
            {
                search = await _ssdp.ReceiveAsync();
            }
            catch (SocketException)
            {
                continue;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            var lines = Encoding.ASCII.GetString(search.Buffer).Split("\r\n");
            var st = lines.FirstOrDefault(l => l.StartsWith("ST:", StringComparison.OrdinalIgnoreCase))?[3..].Trim();
            if (!lines[0].StartsWith("M-SEARCH") || st is not ("ssdp:all" or "upnp:rootdevice" or DeviceType or ServiceType))
                continue;

            Console.WriteLine($"M-SEARCH from {search.RemoteEndPoint} for {st}");
            var answer = "HTTP/1.1 200 OK\r\n" +
                "CACHE-CONTROL: max-age=120\r\n" +
                "EXT:\r\n" +
                $"LOCATION: {DescriptionUrl}\r\n" +
                "SERVER: Linux UPnP/1.0 Router/1.0\r\n" +
                $"ST: {st}\r\n" +
                $"USN: uuid:00000000-0000-0000-0000-000000000001::{st}\r\n\r\n";
            // Real devices wait a random delay of up to the request's MX seconds before answering;
            // this stub ignores MX and answers at once.
            await _ssdp.SendAsync(Encoding.ASCII.GetBytes(answer), search.RemoteEndPoint);
        }
    }

    private static string DescriptionXml()
    {
        XElement DeviceElement(string type, params object[] content) =>
            new(Device + "device", new XElement(Device + "deviceType", type), content);

        return new XDocument(new XElement(Device + "root",
            DeviceElement(DeviceType,
                new XElement(Device + "friendlyName", "Loopback Router"),
                new XElement(Device + "deviceList",
                    DeviceElement("urn:schemas-upnp-org:device:WANDevice:1",
                        new XElement(Device + "deviceList",
                            DeviceElement("urn:schemas-upnp-org:device:WANConnectionDevice:1",
                                new XElement(Device + "serviceList",
                                    new XElement(Device + "service",
                                        new XElement(Device + "serviceType", ServiceType),
                                        new XElement(Device + "serviceId", "urn:upnp-org:serviceId:WANIPConn1"),
                                        new XElement(Device + "controlURL", "/ctl/IPConn"))))))))))
            .ToString();
    }

    private IResult Control(XDocument envelope)
    {
        var call = envelope.Descendants(Soap + "Body").Elements().First();
        string Arg(string name) => call.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
        // Mappings are keyed by protocol and external port alone, and NewRemoteHost and NewEnabled
        // are ignored, whereas a real gateway's mapping table key also includes the remote host.
        var key = (Arg("NewProtocol").ToUpperInvariant(), int.TryParse(Arg("NewExternalPort"), out var port) ? port : -1);

        switch (call.Name.LocalName)
        {
            case "GetExternalIPAddress":
                Console.WriteLine($"GetExternalIPAddress -> {ExternalAddress}");
                return Reply("GetExternalIPAddress", new XElement("NewExternalIPAddress", ExternalAddress.ToString()));

            case "AddPortMapping":
                if (key.Item2 <= 0 || key.Item1 is not ("TCP" or "UDP") || !int.TryParse(Arg("NewInternalPort"), out var internalPort))
                    return Fault(402, "Invalid Args");
                var mapping = new Mapping(Arg("NewInternalClient"), internalPort, Arg("NewPortMappingDescription"),
                    int.TryParse(Arg("NewLeaseDuration"), out var lease) ? lease : 0);
                if (Mappings.TryGetValue(key, out var held) && held.InternalClient != mapping.InternalClient)
                {
                    Console.WriteLine($"AddPortMapping {key.Item1} {key.Item2} refused: held by {held.InternalClient}");
                    return Fault(718, "ConflictInMappingEntry");
                }
                // The lease is stored but never counted down, so a mapping stays until it is
                // deleted; a real gateway drops a mapping when its lease runs out, with 0 meaning
                // no expiry.
                Mappings[key] = mapping;
                Console.WriteLine($"AddPortMapping {key.Item1} {key.Item2} -> {mapping.InternalClient}:{mapping.InternalPort} lease {mapping.LeaseSeconds} s \"{mapping.Description}\"");
                return Reply("AddPortMapping");

            case "DeletePortMapping":
                if (!Mappings.TryRemove(key, out _))
                {
                    Console.WriteLine($"DeletePortMapping {key.Item1} {key.Item2} refused: no such entry");
                    return Fault(714, "NoSuchEntryInArray");
                }
                Console.WriteLine($"DeletePortMapping {key.Item1} {key.Item2}");
                return Reply("DeletePortMapping");

            // Only three actions are handled. A real WANIPConnection service also answers actions
            // such as GetGenericPortMappingEntry, which here get fault 401.
            default:
                Console.WriteLine($"{call.Name.LocalName} refused: unknown action");
                return Fault(401, "Invalid Action");
        }
    }

    private static IResult Reply(string action, params XElement[] values)
    {
        XNamespace service = ServiceType;
        return Envelope(200, new XElement(service + (action + "Response"), new XAttribute(XNamespace.Xmlns + "u", service), values));
    }

    private static IResult Fault(int code, string description)
    {
        XNamespace control = "urn:schemas-upnp-org:control-1-0";
        return Envelope(500, new XElement(Soap + "Fault",
            new XElement("faultcode", "s:Client"),
            new XElement("faultstring", "UPnPError"),
            new XElement("detail",
                new XElement(control + "UPnPError",
                    new XElement(control + "errorCode", code),
                    new XElement(control + "errorDescription", description)))));
    }

    private static IResult Envelope(int status, XElement content) =>
        Results.Text(
            new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XAttribute(Soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                new XElement(Soap + "Body", content)).ToString(),
            "text/xml", Encoding.UTF8, status);
}
