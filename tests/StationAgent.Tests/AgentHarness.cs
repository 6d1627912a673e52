/*
 * Sets up an end-to-end fixture for the station agent. It writes a control-plane data file with
 * one owner and one free station, starts the control plane on loopback, and signs in as the owner
 * so Http carries a bearer token. It then starts the agent engine and waits until the engine
 * reports Online. OperatorTunnel is the operator side: it connects over UDP to the gateway port
 * with the session's key and ticket, and runs its own receive loop for the multiplexer. RadioApi
 * listens on the harness's own loopback address and records every command the agent forwards.
 * Until and Within bound every wait to ten seconds.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using ConnectivityPlane.Tunnel;
using ConnectivityPlane.Tunnel.Buffers;
using ConnectivityPlane.Tunnel.Crypto;
using ConnectivityPlane.Tunnel.Framing;
using ConnectivityPlane.Tunnel.Multiplexing;
using ConnectivityPlane.Tunnel.Transport;
using Microsoft.Extensions.Logging.Abstractions;
using StationAgent.Core;
using Stubs.ControlPlane;

namespace StationAgent.Tests;

/// <summary>
/// The control plane on loopback with one free station, signed in as its owner, and the station's
/// agent started the way the desktop client's StationAgentManager starts it.
/// </summary>
internal sealed class AgentHarness : IAsyncDisposable
{
    /// <summary>
    /// The data file, the engine options and every session request use this one ID, so all three
    /// refer to the same station.
    /// </summary>
    public static readonly Guid StationId = Guid.Parse("5d1f6a52-8f0e-4a39-9a55-0b7a3c2d9e11");
    public const string RadioSerial = "1111-2222-3333-4444";
    /// <summary>
    /// The same value goes into the station record and into the engine options, so the control
    /// plane and the agent agree on it.
    /// </summary>
    private const string AgentKey = "agent-key-of-the-test-station";

    /// <summary>
    /// Holds both the control-plane data file and the agent's own data, including its key file.
    /// DisposeAsync deletes the whole directory.
    /// </summary>
    public string DataDir { get; } = Directory.CreateTempSubdirectory("agent-").FullName;
    /// <summary>
    /// Assigned by StartServerAsync and replaced on each restart. It is null until StartAsync runs,
    /// hence null!.
    /// </summary>
    public ControlPlaneServer Server { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;
    public StationAgentEngine Engine { get; private set; } = null!;
    /// <summary>
    /// The control plane is given this as the gateway UDP port. Tests connect tunnels to it and
    /// expect it in the advertised candidates.
    /// </summary>
    public int GatewayPort { get; } = FreeUdpPort();

    /// <summary>Where the radio streams VITA-49 to the agent, in place of the radio's fixed 4991.</summary>
    public int VitaPort { get; } = FreeUdpPort();

    /// <summary>A loopback address of its own for the radio, so its fixed TCP port 4992 is free.</summary>
    public IPAddress RadioAddress { get; } = new([127, 0, (byte)Random.Shared.Next(1, 255), (byte)Random.Shared.Next(2, 255)]);

    /// <summary>
    /// Kept inside DataDir, so a server started by RestartServerAsync reads the same users and
    /// stations.
    /// </summary>
    private string DataFile => Path.Combine(DataDir, "control-plane.json");

    /// <param name="upnpSearchEndpoint">Where the agent looks for a router; by default a port nobody answers on.</param>
    /// <param name="stationRadioSerial">The radio the control plane holds for the station and names in its tickets.</param>
    public static async Task<AgentHarness> StartAsync(string? upnpSearchEndpoint = null, string stationRadioSerial = RadioSerial)
    {
        var harness = new AgentHarness();
        // The $$ raw string makes single braces literal JSON and {{ }} interpolations. The
        // station's radio serial comes from the caller. Passing a serial other than RadioSerial
        // makes the control plane's tickets name a radio the engine does not serve.
        File.WriteAllText(harness.DataFile, $$"""
            {
              "users": [ { "id": "{{Guid.NewGuid()}}", "email": "owner@example.test", "password": "owner", "callsign": "G4OWN" } ],
              "stations": [ {
                "id": "{{StationId}}", "name": "Test Station", "owner": "owner@example.test", "agentKey": "{{AgentKey}}",
                "pricing": { "isFree": true },
                "radios": [ { "serialNumber": "{{stationRadioSerial}}", "model": "FLEX-6600", "isPrimary": true } ]
              } ]
            }
            """);
        // Port 0 lets the server choose a free port. BaseUrl then reports the real one, which a
        // restart reuses.
        await harness.StartServerAsync("http://127.0.0.1:0");

        // The engine always serves RadioSerial, whatever serial the station record holds. A 200 ms
        // heartbeat lets re-registration and status changes show well inside Until's 10 s window.
        // The default UPnP search target is a freshly released port, so the router search gets no
        // answer.
        harness.Engine = new StationAgentEngine(
            new AgentEngineOptions
            {
                ControlPlaneUrl = harness.Server.BaseUrl.TrimEnd('/'),
                StationId = StationId,
                AgentKey = AgentKey,
                DataDir = harness.DataDir,
                RadioSerial = RadioSerial,
                RadioIpAddress = harness.RadioAddress.ToString(),
                HeartbeatInterval = TimeSpan.FromMilliseconds(200),
                UpnpSearchEndpoint = upnpSearchEndpoint ?? $"127.0.0.1:{FreeUdpPort()}",
                VitaPort = harness.VitaPort,
            },
            new LoggingAgentSessionController(NullLogger<LoggingAgentSessionController>.Instance));
        await harness.Engine.StartAsync();
        // StartAsync returns only once the engine is Online. Otherwise the test fails after 10 s.
        await Until(() => harness.Engine.State == AgentEngineState.Online);
        return harness;
    }

    /// <summary>Stops the control plane and starts a fresh one on the same address.</summary>
    public async Task RestartServerAsync()
    {
        // BaseUrl holds the real port, so the fresh server listens where the running engine
        // already points.
        var urls = Server.BaseUrl;
        await Server.DisposeAsync();
        await StartServerAsync(urls);
    }

    private async Task StartServerAsync(string urls)
    {
        // The new server gets the same data file and gateway port as the one it replaces.
        Server = await ControlPlaneServer.StartAsync(new ControlPlaneOptions { Urls = urls, DataFile = DataFile, GatewayUdpPort = GatewayPort });
        Http = new HttpClient { BaseAddress = new Uri(Server.BaseUrl) };
        // Every new server needs a fresh login. The returned access token becomes the default
        // Authorization header of a new Http client.
        var login = await Http.PostAsJsonAsync("/api/auth/login", new { email = "owner@example.test", password = "owner" });
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>Starts a session on the station once the control plane holds the agent's endpoints.</summary>
    public async Task<JsonElement> StartSessionAsync(Func<JsonElement, bool>? until = null)
    {
        JsonElement session = default;
        // Each attempt posts a new start request. A non-success answer, or a session the predicate
        // rejects, just means trying again 50 ms later. The session from the last attempt is
        // returned.
        await Until(async () =>
        {
            var response = await Http.PostAsJsonAsync("/api/sessions/start", new { stationId = StationId, requestTx = true });
            if (!response.IsSuccessStatusCode) return false;
            session = await response.Content.ReadFromJsonAsync<JsonElement>();
            // Without a predicate, the first successful response is enough.
            return until?.Invoke(session) ?? true;
        });
        return session;
    }

    public async Task<string> StationStatusAsync()
    {
        var stations = await Http.GetFromJsonAsync<JsonElement>("/api/stations");
        // Single() throws unless the owner sees exactly one station; the data file seeds one.
        return stations.EnumerateArray().Single().GetProperty("availability").GetProperty("status").GetString()!;
    }

    public async ValueTask DisposeAsync()
    {
        // The engine and server are disposed first, and the directory both use is deleted last.
        await Engine.DisposeAsync();
        await Server.DisposeAsync();
        Directory.Delete(DataDir, recursive: true);
    }

    public static int FreeUdpPort()
    {
        // Binding to port 0 makes the OS choose a port. Disposing the socket on return releases it
        // for the caller to bind.
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    public static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    public static async Task Until(Func<Task<bool>> condition)
    {
        // The condition is checked before any delay, so one already true returns at once. A
        // condition that turns true at 120 ms is seen on the fourth check, about 150 ms in. A
        // false check past the deadline fails the assertion.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Condition not met within 10 s");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// AsTask consumes the ValueTask once, so WaitAsync can apply; it throws TimeoutException after
    /// 10 s.
    /// </summary>
    public static async Task<T> Within<T>(ValueTask<T> task) => await task.AsTask().WaitAsync(TimeSpan.FromSeconds(10));
}

/// <summary>The operator's end of a tunnel to the agent, as the desktop client builds it.</summary>
internal sealed class OperatorTunnel : IAsyncDisposable
{
    /// <summary>
    /// Shared by the client's handshake and by PumpAsync's receive loop.
    /// </summary>
    private readonly UdpTransport _transport;
    private readonly TunnelClient _client;
    /// <summary>
    /// Cancelled on dispose to end PumpAsync's pending receive.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private OperatorTunnel(UdpTransport transport, TunnelClient client, TunnelConnectionResult result)
    {
        _transport = transport;
        _client = client;
        Result = result;
        // A failed connect leaves Mux null and starts no pump; tests then inspect only Result.
        if (result.Session is not { } session) return;
        // The pump runs in the background and feeds received packets to the session, which the
        // multiplexer needs in order to see replies. It swallows its own ending exceptions.
        _ = PumpAsync(session);
        // The operator side sends uncompressed.
        Mux = new TunnelMultiplexer(session, new TunnelMultiplexerOptions { EnableCompression = false }, null);
        Mux.Start();
    }

    public TunnelConnectionResult Result { get; }
    public TunnelMultiplexer? Mux { get; }

    public static async Task<OperatorTunnel> ConnectAsync(int gatewayPort, JsonElement session, byte[]? ticket = null)
    {
        var transport = new UdpTransport();
        transport.BindAny(AddressFamily.InterNetwork);
        // A 5 s handshake timeout lets a lost or refused handshake surface as a Result before the
        // harness's 10 s waits expire.
        var client = new TunnelClient(new RealNoiseHandshakeFactory(), new TunnelSessionOptions { HandshakeTimeout = TimeSpan.FromSeconds(5) });
        // The only candidate is the gateway port on loopback. The ticket comes from the session
        // unless the caller passes an altered one.
        var result = await client.ConnectAsync(
            transport,
            [new IPEndPoint(IPAddress.Loopback, gatewayPort)],
            Convert.FromBase64String(session.GetProperty("gatewayPublicKeyBase64").GetString()!),
            ticket ?? Convert.FromBase64String(session.GetProperty("ticketBase64").GetString()!));
        return new OperatorTunnel(transport, client, result);
    }

    /// <summary>
    /// Only valid after a successful connect, when Mux is set.
    /// </summary>
    public ValueTask<ITunnelChannel> OpenAsync(ChannelType type) => Mux!.OpenChannelAsync(type);

    private async Task PumpAsync(TunnelSession session)
    {
        try
        {
            while (session.IsActive)
            {
                // Each datagram gets its own pooled buffer. When the header parses, ownership
                // passes to the packet.
                var buffer = PooledBuffer.Rent(PooledBuffer.ReceiveBufferSize);
                var received = await _transport.ReceiveAsync(buffer.Memory, _cts.Token);
                // A datagram whose header can't be read is dropped and its buffer returned.
                if (!TunnelPacketHeader.TryReadFrom((ReadOnlySpan<byte>)buffer.Span[..received.BytesReceived], out var header))
                {
                    buffer.Dispose();
                    continue;
                }
                // The body length excludes the 24 header bytes at the start of the datagram.
                var packet = new TunnelReceivedPacket(header, buffer, received.BytesReceived - 24);
                // A packet the session does not take is disposed here; one it takes is the
                // session's to release.
                if (!await session.ProcessIncomingPacketAsync(packet)) packet.Dispose();
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the receive loop, then the multiplexer, client and transport are
        // released in that order.
        await _cts.CancelAsync();
        if (Mux is not null) await Mux.DisposeAsync();
        await _client.DisposeAsync();
        await _transport.DisposeAsync();
    }
}

/// <summary>The radio's TCP API on port 4992: greets, records each command line and answers it.</summary>
internal sealed class RadioApi : IAsyncDisposable
{
    /// <summary>
    /// Bound to port 4992 on the harness's own loopback address.
    /// </summary>
    private readonly TcpListener _listener;
    /// <summary>
    /// Only one connection is ever accepted.
    /// </summary>
    private TcpClient? _client;

    private RadioApi(IPAddress address)
    {
        _listener = new TcpListener(address, 4992);
        _listener.Start();
        // Runs in the background for the one connection.
        _ = ServeAsync();
    }

    /// <summary>
    /// Every command line, in arrival order. It is unbounded, so recording never blocks the reply.
    /// </summary>
    public Channel<string> Commands { get; } = Channel.CreateUnbounded<string>();

    public static RadioApi Start(IPAddress address) => new(address);

    private async Task ServeAsync()
    {
        try
        {
            _client = await _listener.AcceptTcpClientAsync();
            var stream = _client.GetStream();
            // A two-line greeting is sent before any command; tests wait for the line starting
            // with V.
            await stream.WriteAsync("V1.4.0.0\nH1A2B3C4D\n"u8.ToArray());
            using var reader = new StreamReader(stream, Encoding.ASCII);
            while (await reader.ReadLineAsync() is { } line)
            {
                Commands.Writer.TryWrite(line);
                // The reply echoes the sequence between the first character and the first '|'. For
                // "C8|info" that is "8", giving "R8|0|".
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"R{line[1..line.IndexOf('|')]}|0|\n"));
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        // Closing the client and listener ends ServeAsync through one of the exception types it
        // swallows.
        _client?.Dispose();
        _listener.Stop();
        return ValueTask.CompletedTask;
    }
}
