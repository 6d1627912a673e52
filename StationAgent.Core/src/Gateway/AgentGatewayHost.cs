namespace StationAgent.Core.Gateway;

using System.Collections.Concurrent;
using System.Net;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.SmartSdrCompat.Gateway;
using ConnectivityPlane.Tunnel;
using ConnectivityPlane.Tunnel.Crypto;
using ConnectivityPlane.Tunnel.Nat;
using ConnectivityPlane.Tunnel.Transport;
using Microsoft.Extensions.Logging;

/// <summary>
/// Manages the agent-side SmartSDR gateway: tunnel listener + SmartSDR compat layer.
/// Runs as a background service alongside the rendezvous control channel.
/// </summary>
public sealed class AgentGatewayHost : IAsyncDisposable
{
    public Task<IPEndPoint?> DiscoverPublicEndpointAsync(EndPoint reflector, CancellationToken ct = default)
        => _discovery?.DiscoverAsync(reflector, attempts: 3, ct: ct) ?? Task.FromResult<IPEndPoint?>(null);

    /// <summary>
    /// Fires the NAT keepalive punch AT the client — cone-NAT rule: we must send TO the
    /// consumer's (or its cloud WAN gateway's) mapped endpoint from this exact socket.
    /// </summary>
    public async Task PunchToClientAsync(IPEndPoint client, TimeSpan duration, CancellationToken ct = default)
    {
        if (_transport is null)
        {
            _logger.LogDebug("Punch requested before the gateway started; ignoring");
            return;
        }
        // Taken before punching starts, so any later increase means a tunnel came up while this
        // punch ran.
        var sessionCountBefore = _sessions.Count;
        // Cancel the punch the moment a tunnel session establishes so the control
        // channel stops waiting on it.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        var punching = new NatPuncher(_transport, _logger).PunchAsync(client, duration, linked.Token);
        // The loop polls every 200 ms and watches for session-count growth; any new session, even
        // one from a different client, ends the punch early.
        while (!punching.IsCompleted && !linked.Token.IsCancellationRequested)
        {
            if (_sessions.Count > sessionCountBefore)
            {
                _logger.LogInformation("Tunnel established during punch; stopping early");
                await linked.CancelAsync();
                break;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(200));
        }
        // Awaited even after an early stop, so the puncher has finished with the socket before
        // this method returns.
        await punching;
    }

    private readonly AgentGatewayOptions _options;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<Guid, AgentGatewaySession> _sessions = new();
    private readonly UdpPortAllocator _portAllocator;
    private readonly TcpCommandInterceptor _interceptor;
    private readonly SharedVitaListener _sharedVitaListener;
    private readonly LanRadioProvider _radioProvider;
    private readonly AgentTicketValidator _ticketValidator;
    private readonly CancellationTokenSource _cts = new();
    private UdpTransport? _transport;
    private TunnelGatewayListener? _listener;
    private Task? _acceptLoop;

    public event Action<Guid, bool, DateTimeOffset>? TxStateChanged;

    public int ActiveSessionCount => _sessions.Count;

    public AgentGatewayHost(AgentGatewayOptions options, ILoggerFactory loggerFactory)
    {
        _options = options;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<AgentGatewayHost>();
        // Media ports handed to sessions are drawn from 15000–15600.
        _portAllocator = new UdpPortAllocator(new UdpPortRange(15000, 15600));
        _interceptor = new TcpCommandInterceptor(_portAllocator, loggerFactory.CreateLogger<TcpCommandInterceptor>())
        {
            OnTxStateChanged = (sessionId, txActive, timestamp) =>
                TxStateChanged?.Invoke(sessionId, txActive, timestamp),
        };
        _sharedVitaListener = new SharedVitaListener(
            loggerFactory.CreateLogger<SharedVitaListener>(), new IPEndPoint(IPAddress.Any, options.VitaPort));
        _radioProvider = new LanRadioProvider(options.RadioSerial, options.RadioIpAddress, options.RadioModel);
        _ticketValidator = new AgentTicketValidator(options.CloudTicketPublicKeyBase64, _logger);
    }

    public void Start()
    {
        _sharedVitaListener.Start();

        _transport = new UdpTransport();
        _transport.Bind(new IPEndPoint(IPAddress.Any, _options.UdpListenPort));

        _listener = new TunnelGatewayListener(
            _transport,
            _options.NoiseKeyPair,
            new RealNoiseHandshakeFactory(),
            _ticketValidator.Validate,
            new TunnelSessionOptions
            {
                PingInterval = TimeSpan.FromSeconds(25),
                PongTimeout = TimeSpan.FromSeconds(5),
            },
            _loggerFactory.CreateLogger<TunnelGatewayListener>());

        _listener.SessionEstablished += OnSessionEstablishedAsync;

        // NAT reflexive discovery: the reflector sees this traffic's src after the
        // cone gateway's mapping, so its answer is the public WAN endpoint the cloud
        // brokers to the LAN consumer as an alternate target.
        _discovery = new ReflexiveEndpointDiscovery(_transport, _logger);
        // Probe replies arrive on the same socket as tunnel traffic, so the listener hands them to
        // discovery rather than treating them as tunnel packets.
        _listener.ProbeHandler = (packet, _) => _discovery.TryHandleResponse(packet.Span);

        // The accept loop runs on the thread pool and is stopped only through _cts; DisposeAsync
        // awaits it.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));

        _logger.LogInformation(
            "Agent gateway listening on UDP {Port} for radio {Serial}",
            _options.UdpListenPort, _options.RadioSerial);
    }

    private ReflexiveEndpointDiscovery? _discovery;

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        try
        {
            await _listener!.AcceptAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // expected on shutdown
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Agent gateway accept loop stopped");
        }
    }

    private ValueTask OnSessionEstablishedAsync(TunnelSession session)
    {
        // The ticket recorded by the validator for this session id is taken here, so each pending
        // ticket is consumed by exactly one established session.
        var ticket = _ticketValidator.TakePending(session.SessionId);
        var agentSession = new AgentGatewaySession(
            session, ticket, _radioProvider, _interceptor, _portAllocator, _sharedVitaListener, _loggerFactory);

        // The duplicate check is keyed on the tunnel session id; a duplicate is disposed and its
        // tunnel closed with code 6202, leaving the existing session untouched.
        if (!_sessions.TryAdd(session.SessionId, agentSession))
        {
            _logger.LogWarning("Duplicate session {SessionId}; closing incoming tunnel", session.SessionId);
            _ = agentSession.DisposeAsync();
            _ = session.CloseAsync(6202);
            return ValueTask.CompletedTask;
        }

        // Both Closed and the end of RunAsync call CleanupAsync; TryRemove lets only the first
        // caller dispose the session, so the double call is harmless.
        session.Closed += reason => _ = CleanupAsync(session.SessionId);
        _ = Task.Run(async () =>
        {
            try
            {
                await agentSession.RunAsync();
            }
            finally
            {
                // A session whose tunnel died without Closed firing must still be
                // evicted, otherwise repeated dropouts leak sessions.
                await CleanupAsync(session.SessionId);
            }
        });

        _logger.LogInformation("Agent session {SessionId} established", session.SessionId);
        return ValueTask.CompletedTask;
    }

    private async Task CleanupAsync(Guid sessionId)
    {
        // TryRemove makes cleanup idempotent across Closed, RunAsync completion,
        // TerminateSessionAsync and DisposeAsync.
        if (_sessions.TryRemove(sessionId, out var session))
        {
            await session.DisposeAsync();
            _logger.LogInformation("Agent session {SessionId} cleaned up", sessionId);
        }
    }

    /// <summary>
    /// Cloud safety backstop: the platform already decided this transmit must stop.
    /// Force-stops TX on the session so the radio stops keying even though the
    /// client never released. Returns false for an unknown session id.
    /// </summary>
    public async Task<bool> TryForceStopTxAsync(Guid sessionId, string reason)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            return false;
        }
        try
        {
            await session.ForceStopTxAsync(reason);
        }
        catch (Exception ex)
        {
            // Session is tearing down (tunnel closed / DisposeAsync); log and accept.
            _logger.LogWarning(ex, "Force-stop TX raced teardown for session {SessionId}", sessionId);
        }
        // True means the session id was known, even if the stop itself raced teardown and threw.
        return true;
    }

    /// <summary>
    /// Operator Reject (and any cloud-initiated end): force-stops TX on the session,
    /// then removes and disposes it. No-op for an unknown session id (already torn
    /// down), which also lets the rejection path claim the teardown exactly once.
    /// </summary>
    public async Task TerminateSessionAsync(Guid sessionId)
    {
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            try
            {
                // A failed stop must not block removal, so every exception is swallowed and
                // cleanup always follows.
                await session.ForceStopTxAsync("Session terminated");
            }
            catch
            {
                // Session already tearing down; cleanup below still runs.
            }
        }

        // Runs even for an unknown id; CleanupAsync then does nothing.
        await CleanupAsync(sessionId);
    }

    public async ValueTask DisposeAsync()
    {
        // Guards against a second dispose; _cts is disposed at the end, so cancelling it again
        // would throw.
        if (!_cts.IsCancellationRequested)
        {
            await _cts.CancelAsync();
        }

        // Stopping the listener before awaiting the accept loop lets AcceptAsync return instead of
        // waiting on a socket.
        _listener?.Stop();

        if (_acceptLoop is not null)
        {
            try { await _acceptLoop; }
            catch (OperationCanceledException) { }
        }

        // The keys are copied first because CleanupAsync removes entries while the loop runs.
        foreach (var sessionId in _sessions.Keys.ToList())
        {
            await CleanupAsync(sessionId);
        }

        if (_listener is not null)
        {
            await _listener.DisposeAsync();
        }

        // The shared VITA listener is disposed last because sessions that were still running could
        // be using it.
        await _sharedVitaListener.DisposeAsync();
        _cts.Dispose();
    }
}
