namespace StationAgent.Core;

using System.Collections.Immutable;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Crypto;
using ConnectivityPlane.Tunnel.Nat;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using StationAgent.Core.Gateway;

/// <summary>
/// The Station Agent core. Owns the outbound control-plane channel: registers
/// with the hub, answers heartbeats, and executes operator-directed actions
/// (block TX, terminate session) forwarded by the cloud. It also hosts the
/// LAN gateway and advertises the endpoints clients can reach it on.
/// </summary>
public sealed class StationAgentEngine : IAsyncDisposable
{
    private readonly AgentEngineOptions _options;
    private readonly IAgentSessionController _controller;
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly CancellationTokenSource _stopSource = new();

    private HubConnection? _connection;
    private Task? _runLoop;
    private AgentEngineState _state = AgentEngineState.Stopped;
    private NoiseKeyPair? _noiseKeyPair;
    private AgentGatewayHost? _gateway;
    private long _txSequence;
    private AgentPortMapper? _portMapper;
    private ImmutableArray<AgentEndpoint> _candidates = ImmutableArray<AgentEndpoint>.Empty;

    public StationAgentEngine(
        AgentEngineOptions options,
        IAgentSessionController controller,
        ILoggerFactory? loggerFactory = null)
    {
        _options = options;
        _controller = controller;
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        _logger = _loggerFactory.CreateLogger<StationAgentEngine>();
    }

    public AgentEngineState State => _state;

    /// <summary>Tunnel sessions the LAN gateway is serving; 0 while it is not running.</summary>
    public int ActiveSessionCount => _gateway?.ActiveSessionCount ?? 0;

    /// <summary>The agent's public Noise key (Base64).</summary>
    public string? NoisePublicKeyBase64 { get; private set; }

    public event Action<AgentEngineState>? StateChanged;

    public Task StartAsync(CancellationToken ct = default)
    {
        // A second start is rejected even after StopAsync, since the run loop field is never
        // cleared; a stopped engine is not restartable.
        if (_runLoop is not null) throw new InvalidOperationException("Engine already started");

        // The Noise key pair is loaded or created before the loop starts, so NoisePublicKeyBase64
        // is already set when the first Register call reads it.
        var noiseKeyPair = NoiseKeyStore.LoadOrCreate(_options.DataDir);
        _noiseKeyPair = noiseKeyPair;
        NoisePublicKeyBase64 = Convert.ToBase64String(noiseKeyPair.PublicKey);

        // The linked source fires on either the caller's token or StopAsync, and is disposed by
        // the continuation once the run loop ends, whatever its outcome.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stopSource.Token);
        // CancellationToken.None keeps Task.Run from skipping the loop when the caller's token is
        // already cancelled; the loop observes cancellation itself.
        // Nothing else observes a fault of the loop, so the continuation logs it.
        _runLoop = Task.Run(() => RunAsync(noiseKeyPair, linked.Token), CancellationToken.None)
                       .ContinueWith(run =>
                       {
                           linked.Dispose();
                           if (run.IsFaulted) _logger.LogError(run.Exception, "Agent run loop failed");
                       }, TaskScheduler.Default);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // Cancel first so the heartbeat loop and any in-flight punch or TX report unwind before
        // the gateway and connection they use are disposed.
        await _stopSource.CancelAsync();
        if (_runLoop is not null)
        {
            try { await _runLoop; }
            catch (OperationCanceledException) { }
        }

        // Gateway, port mapper and connection are torn down in that order, each cleared to null so
        // a second StopAsync (for example from DisposeAsync) skips them.
        if (_gateway is not null)
        {
            await _gateway.DisposeAsync();
            _gateway = null;
        }

        if (_portMapper is not null)
        {
            await _portMapper.DisposeAsync();
            _portMapper = null;
        }

        if (_connection is not null)
        {
            await _connection.DisposeAsync();
            _connection = null;
        }

        SetState(AgentEngineState.Stopped);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _stopSource.Dispose();
    }

    private async Task RunAsync(NoiseKeyPair noiseKeyPair, CancellationToken ct)
    {
        // AgentRetryPolicy drives the SignalR reconnect path, and the cold-start
        // connect below uses the same policy, so both ramp.
        var url = $"{_options.ControlPlaneUrl}/ws/agent?stationId={_options.StationId}";
        var connection = new HubConnectionBuilder()
            .WithUrl(url, o => o.Headers["X-Agent-Key"] = _options.AgentKey)
            .WithAutomaticReconnect(new AgentRetryPolicy())
            .Build();
        _connection = connection;

        // Operator-forced TX block: stop the ticketed gateway forwarder first;
        // the controller blocks TX when the gateway cannot.
        connection.On<Guid, string>("BlockTx", async (sessionId, reason) =>
        {
            // Fail closed: a gateway stop that reports not-found (no ticketed
            // forwarder running) must still reach the controller's block.
            if (_gateway is null || !await _gateway.TryForceStopTxAsync(sessionId, reason))
            {
                // Reached both when no gateway exists and when the gateway reports nothing to
                // stop, so an operator block is never silently dropped.
                await _controller.BlockTxAsync(sessionId, reason);
            }
        });

        connection.On<Guid, string>("TerminateSession", async (sessionId, reason) =>
        {
            // Ramp the ticketed forwarder down first, then hand the session to
            // the controller so the agent's local state matches the cloud's.
            if (_gateway is not null)
            {
                await _gateway.TerminateSessionAsync(sessionId);
            }

            await _controller.TerminateSessionAsync(sessionId, reason);
        });

        // NAT hole punch: the cloud tells us where the client just sent
        // its ticket. Fire the burst at its public reflexive endpoint.
        // Detached: never stall the hub loop.
        connection.On<AgentPunchRequest>("PunchToClient", request =>
        {
            // Copied to a local so the detached punch keeps the gateway it checked, even if the
            // field is cleared during stop.
            var gw = _gateway;
            if (gw is null)
            {
                return Task.CompletedTask; // no gateway to punch with
            }

            if (!NatPuncher.TryParseEndpoint(request.ClientEndpoint, out var client) || client is null)
            {
                _logger.LogWarning("Ignoring punch request with malformed client endpoint '{Endpoint}'", request.ClientEndpoint);
                return Task.CompletedTask;
            }

            // The punch runs detached and is tied to the engine's stop token rather than the hub
            // callback, so its duration never delays other hub messages.
            _ = Task.Run(async () =>
            {
                try
                {
                    await gw.PunchToClientAsync(client, TimeSpan.FromMilliseconds(request.DurationMs), _stopSource.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Punch toward {Client} failed", client);
                }
            }, CancellationToken.None);

            return Task.CompletedTask;
        });

        connection.Reconnecting += _ =>
        {
            SetState(AgentEngineState.ConnectingToControlPlane);
            return Task.CompletedTask;
        };

        connection.Reconnected += async _ =>
        {
            _logger.LogInformation("Reconnected to control plane; re-registering");
            // Registration is repeated on every reconnect because the hub may have lost the
            // agent's state; failures are logged inside and do not stop the state change.
            await TryRegisterAsync(connection, ct);
            SetState(AgentEngineState.Online);
        };

        await ConnectWithRetryAsync(connection, ct);
        // A cancelled connect leaves the state at Connecting; StopAsync later sets Stopped.
        if (ct.IsCancellationRequested) return;

        // The gateway starts before registering so the Register message already carries the LAN
        // candidates; registration with an empty list happens when the gateway is disabled or
        // fails.
        await TryStartGatewayAsync(connection, ct);
        await TryRegisterAsync(connection, ct);
        SetState(AgentEngineState.Online);

        using var timer = new PeriodicTimer(_options.HeartbeatInterval);
        while (await WaitForNextTickSafeAsync(timer, ct))
        {
            // Ticks while reconnecting are skipped rather than queued, so no heartbeat backlog
            // builds up during an outage.
            if (connection.State == HubConnectionState.Connected)
            {
                // Keep the UPnP lease alive, then re-advertise if the renewal
                // produced a fresh external port.
                var mapper = _portMapper;
                if (mapper is not null)
                {
                    // A renewal that yields a new external port is added as a candidate; the older
                    // mapped endpoint stays in the list, since candidates are only ever added.
                    var refreshed = await mapper.RenewIfNeededAsync(ct);
                    if (refreshed is not null) AddCandidate(refreshed);
                }

                try
                {
                    await connection.InvokeAsync(
                        "Heartbeat",
                        new AgentHeartbeatMessage
                        {
                            Candidates = _candidates,
                            ActiveSessions = _gateway?.ActiveSessionCount ?? 0,
                        },
                        ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Heartbeat failed");
                }
            }
        }
    }

    /// <summary>
    /// Cold-start connect with progressive backoff. Retry delays come from
    /// <see cref="AgentRetryPolicy"/>, falling back to 30s.
    /// </summary>
    private async Task ConnectWithRetryAsync(HubConnection connection, CancellationToken ct)
    {
        SetState(AgentEngineState.ConnectingToControlPlane);
        var retry = new AgentRetryPolicy();
        long attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await connection.StartAsync(ct);
                _logger.LogInformation("Connected to control plane at {Url}", _options.ControlPlaneUrl);
                break;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // PreviousRetryCount starts at 0 and grows by one per failure; a null delay from
                // the policy means 30 seconds instead of giving up, so cold start retries until
                // cancelled.
                var delay = retry.NextRetryDelay(new RetryContext { PreviousRetryCount = attempt }) ?? TimeSpan.FromSeconds(30);
                attempt++;
                _logger.LogWarning("Connect attempt {Attempt} failed ({Error}); retrying in {Delay}s",
                    attempt, ex.Message, delay.TotalSeconds);
                try { await Task.Delay(delay, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Starts the LAN gateway if enabled. Best-effort: a failure is logged
    /// loudly (it is fatal for the gateway path) but does not take down the
    /// control-plane channel.
    /// </summary>
    private async Task TryStartGatewayAsync(HubConnection connection, CancellationToken ct)
    {
        // Skipped when disabled, already running (reconnects do not restart it), or when no key
        // pair was loaded.
        if (!_options.GatewayEnabled || _gateway is not null || _noiseKeyPair is null) return;

        try
        {
            var config = await connection.InvokeAsync<AgentGatewayConfig>("GetGatewayConfig", ct);

            var gateway = new AgentGatewayHost(
                new AgentGatewayOptions
                {
                    CloudTicketPublicKeyBase64 = config.TicketSigningPublicKeyBase64,
                    UdpListenPort = config.UdpListenPort,
                    NoiseKeyPair = _noiseKeyPair,
                    RadioSerial = _options.RadioSerial,
                    RadioIpAddress = _options.RadioIpAddress,
                    RadioModel = _options.RadioModel,
                    VitaPort = _options.VitaPort,
                },
                _loggerFactory);

            // The handler is attached before Start so no TX transition from the running gateway is
            // missed.
            gateway.TxStateChanged += OnGatewayTxStateChanged;
            gateway.Start();
            _gateway = gateway;
            // Candidates reflect interfaces at gateway start only; later address changes are not
            // picked up.
            _candidates = ComputeCandidates(config.UdpListenPort);
            _logger.LogInformation(
                "LAN gateway started on port {Port} with {Count} advertised candidates",
                config.UdpListenPort, _candidates.Length);

            // Open the customer's WAN port and NAT-probe for the reflexive
            // address. Both are detached — a UPnP or reflector failure must
            // never block the control-plane channel or the LAN gateway.
            _ = MapPublicPortAsync(config.UdpListenPort);
            _ = DiscoverReflexiveEndpointAsync(config.ReflectorEndpoint, gateway);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to start LAN gateway; agent remains control-channel only");
        }
    }

    /// <summary>
    /// Queues an out-of-band TX state push to the cloud. Runs on a fresh task so
    /// the audio path is never blocked behind a control-plane round-trip.
    /// </summary>
    private void OnGatewayTxStateChanged(Guid sessionId, bool txActive, DateTimeOffset timestamp)
    {
        var connection = _connection;
        // Transitions that happen while disconnected are dropped, not buffered, though the
        // sequence counter only advances for those sent.
        if (connection is null || connection.State != HubConnectionState.Connected)
        {
            return;
        }

        // The sequence is taken synchronously in event order, so the cloud can order reports even
        // though the detached sends may complete out of order.
        var sequence = Interlocked.Increment(ref _txSequence);
        _ = Task.Run(async () =>
        {
            try
            {
                await connection.InvokeAsync(
                    "ReportTxState",
                    new AgentTxStateMessage
                    {
                        SessionId = sessionId,
                        TxActive = txActive,
                        Sequence = sequence,
                        AgentTimestamp = timestamp,
                    },
                    _stopSource.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Failed to report TX state for {SessionId}", sessionId);
            }
        });
    }

    /// <summary>
    /// Probes the NAT for this station's reflexive endpoint and advertises it so
    /// a client behind a different NAT can reach the station. Best-effort and
    /// late: LAN candidates are already advertised, so a probe failure only
    /// disables WAN reachability, it never takes the agent down.
    /// </summary>
    private async Task DiscoverReflexiveEndpointAsync(string? reflectorEndpoint, AgentGatewayHost gateway)
    {
        if (string.IsNullOrWhiteSpace(reflectorEndpoint))
        {
            _logger.LogDebug("No NAT reflector configured by the control plane; skipping probe");
            return;
        }

        try
        {
            if (!TryParseEndpoint(reflectorEndpoint, out var reflector) || reflector is null)
            {
                _logger.LogWarning("Ignoring malformed reflector endpoint '{Endpoint}'", reflectorEndpoint);
                return;
            }

            // A null result means the reflector gave no answer; this is a normal outcome, not an
            // error.
            var reflexive = await gateway.DiscoverPublicEndpointAsync(reflector, _stopSource.Token);
            if (reflexive is null)
            {
                return; // reflector unreachable — LAN candidates are unaffected
            }

            AddCandidate(new AgentEndpoint
            {
                Address = reflexive.Address.ToString(),
                Port = (ushort)reflexive.Port,
                Transport = "Udp",
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Reflexive endpoint discovery failed; LAN candidates remain in place");
        }
    }

    /// <summary>
    /// Parses an "IP:port" or "host:port" endpoint string. A numeric IP is kept
    /// as an <see cref="IPEndPoint"/>; anything else is carried as a
    /// <see cref="DnsEndPoint"/>.
    /// </summary>
    private static bool TryParseEndpoint(string value, out EndPoint? endpoint)
    {
        endpoint = null;

        // The last colon splits host and port so an IPv6 literal such as "::1:5000" keeps its
        // inner colons; "host:70000" fails because the port exceeds ushort.
        var colon = value.LastIndexOf(':');
        // colon <= 0 rejects both a missing colon and an empty host such as ":5000".
        if (colon <= 0 || !ushort.TryParse(value[(colon + 1)..], out var port))
        {
            return false;
        }

        var host = value[..colon];
        endpoint = IPAddress.TryParse(host, out var ip)
            ? new IPEndPoint(ip, port)
            : new DnsEndPoint(host, port);
        return true;
    }

    /// <summary>
    /// Opens this station's gateway port on the customer's router via UPnP,
    /// so a client outside the customer's LAN can reach it. Best-effort: on any
    /// failure the reflexive-probe and LAN candidates remain in place. The
    /// mapping is renewed on the heartbeat timer and torn down on stop.
    /// </summary>
    private async Task MapPublicPortAsync(int port)
    {
        try
        {
            var mapper = new AgentPortMapper(_loggerFactory, _options.UpnpSearchEndpoint);
            // Stored before mapping so StopAsync disposes the mapper and removes any lease even if
            // mapping is still in progress.
            _portMapper = mapper;

            var mapped = await mapper.TryMapAsync(port, _stopSource.Token);
            if (mapped is not null) AddCandidate(mapped);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Public port mapping failed; LAN candidates remain in place");
        }
    }

    private void AddCandidate(AgentEndpoint endpoint)
    {
        // Duplicates are matched on address and port only; transport is ignored.
        // The array is immutable and swapped whole, so a heartbeat reading it mid-update sees
        // either the old or new list, never a partial one. The UPnP mapping and the reflexive
        // probe add at the same time, so the swap is atomic and neither addition is lost.
        if (!ImmutableInterlocked.Update(ref _candidates, candidates =>
                candidates.Any(c => c.Address == endpoint.Address && c.Port == endpoint.Port)
                    ? candidates
                    : candidates.Add(endpoint)))
        {
            return;
        }

        _logger.LogInformation(
            "Advertising {Count} candidates (public endpoint {Address}:{Port} added)",
            _candidates.Length, endpoint.Address, endpoint.Port);
    }

    private static ImmutableArray<AgentEndpoint> ComputeCandidates(int port)
    {
        var builder = ImmutableArray.CreateBuilder<AgentEndpoint>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4, non-loopback addresses on interfaces that are up are advertised; a
                // host with none yields an empty list.
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(unicast.Address)) continue;

                builder.Add(new AgentEndpoint
                {
                    Address = unicast.Address.ToString(),
                    Port = (ushort)port,
                    Transport = "Udp",
                });
            }
        }
        return builder.ToImmutable();
    }

    private async Task TryRegisterAsync(HubConnection connection, CancellationToken ct)
    {
        try
        {
            await connection.InvokeAsync(
                "Register",
                new AgentRegistrationMessage
                {
                    NoisePublicKeyBase64 = NoisePublicKeyBase64,
                    AgentVersion = _options.AgentVersion,
                    Candidates = _candidates,
                },
                ct);

            _logger.LogInformation(
                "Registered with control plane as station {StationId} (agent {Version})",
                _options.StationId, _options.AgentVersion);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Registration failed; will retry on next reconnect");
        }
    }

    private void SetState(AgentEngineState state)
    {
        // Repeated states are ignored so StateChanged only fires on real transitions.
        if (_state == state) return;
        _state = state;
        StateChanged?.Invoke(state);
    }

    // PeriodicTimer.WaitForNextTickAsync(cancellationToken) throws when the token
    // is cancelled while waiting. Convert that to a clean loop exit rather than
    // surfacing a faulted run task — cancellation is the normal shutdown path.
    private static async Task<bool> WaitForNextTickSafeAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            return await timer.WaitForNextTickAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}

/// <summary>
/// The agent's connection to its service, from idle to established.
/// </summary>
public enum AgentEngineState
{
    Stopped,
    ConnectingToControlPlane,
    Online,
}

/// <summary>
/// Operator-facing surface for changing a live client session's transmit state or ending it.
/// </summary>
public interface IAgentSessionController
{
    /// <summary>Blocks transmitting for a session.</summary>
    Task BlockTxAsync(Guid sessionId, string reason);

    /// <summary>Terminates a session.</summary>
    Task TerminateSessionAsync(Guid sessionId, string reason);
}
