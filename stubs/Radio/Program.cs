// Stand-in for the radio, started as a program: `dotnet run --project stubs/Radio -- [options]`.
// Options: --bind ADDRESS (127.0.0.1), --tcp PORT (4992), --vita PORT (4991),
// --discovery ADDRESS:PORT (127.0.0.1:4992), --serial SERIAL, --model MODEL.
using System.Net;
using Stubs.Radio;

var options = new RadioStubOptions();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    var value = args[i + 1];
    options = args[i] switch
    {
        "--bind" => options with { BindAddress = IPAddress.Parse(value) },
        "--tcp" => options with { TcpPort = int.Parse(value) },
        "--vita" => options with { VitaPort = int.Parse(value) },
        "--discovery" => options with { DiscoveryTarget = IPEndPoint.Parse(value) },
        "--serial" => options with { Serial = value },
        "--model" => options with { Model = value },
        _ => throw new ArgumentException($"Unknown option {args[i]}"),
    };
}

await using var radio = RadioStub.Start(options);
Console.WriteLine($"radio: {options.Model} {options.Serial} on {options.BindAddress} tcp {radio.TcpPort} vita {radio.VitaPort}, discovery to {options.DiscoveryTarget}");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
await done.Task;
