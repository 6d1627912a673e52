// Stand-in for the control-plane server, started as a program: `dotnet run --project stubs/ControlPlane -- [options]`.
// Options: --urls URLS (http://127.0.0.1:5080), --data FILE (sample-data.json), --bind ADDRESS (127.0.0.1)
// for the NAT reflector and TCP relays, --reflector-port PORT (0 = any), --gateway-port PORT (51820).
using System.Net;
using Stubs.ControlPlane;

var options = new ControlPlaneOptions();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    var value = args[i + 1];
    options = args[i] switch
    {
        "--urls" => options with { Urls = value },
        "--data" => options with { DataFile = value },
        "--bind" => options with { BindAddress = IPAddress.Parse(value) },
        "--reflector-port" => options with { ReflectorPort = int.Parse(value) },
        "--gateway-port" => options with { GatewayUdpPort = int.Parse(value) },
        _ => throw new ArgumentException($"Unknown option {args[i]}"),
    };
}

await using var server = await ControlPlaneServer.StartAsync(options);
Console.WriteLine($"control plane: {server.BaseUrl}, NAT reflector {server.ReflectorEndpoint}, data {options.DataFile}");
await server.WaitForShutdownAsync();
