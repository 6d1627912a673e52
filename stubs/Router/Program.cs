// Stands in for the home router: a UPnP internet gateway device (SSDP answer, device description, WANIPConnection SOAP actions) on 127.0.0.1.
using Router;

var config = new ConfigurationBuilder().AddCommandLine(args).Build();
await using var router = await RouterStub.StartAsync(
    int.Parse(config["SsdpPort"] ?? "1900"),
    int.Parse(config["HttpPort"] ?? "0"),
    config["ExternalAddress"] ?? "203.0.113.7");
Console.WriteLine($"SSDP on 127.0.0.1:{router.SsdpPort}, description at {router.DescriptionUrl}, external address {router.ExternalAddress}");
await router.WaitForShutdownAsync();
