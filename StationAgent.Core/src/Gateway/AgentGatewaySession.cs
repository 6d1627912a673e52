using System.Net;
using System.Net.Sockets;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel;
using ConnectivityPlane.Tunnel.Multiplexing;
using ConnectivityPlane.SmartSdrCompat.Client;
using ConnectivityPlane.SmartSdrCompat.Gateway;
using Microsoft.Extensions.Logging;

namespace StationAgent.Core.Gateway;

/// <summary>
/// Hosts the gateway bridges of one authorized tunnel session.
/// </summary>
/// <remarks>
/// Each of these bridges is also driven by the point-to-point TCP gateway
/// listeners. A tunnel is "just another transport", so the same bridges are
/// wired to multiplexed channels instead: discovery, runtime, TCP-command,
/// TX and the RX media quartet.
///
/// This class is that wiring — and nothing more. It deliberately owns no
/// policy: gating, audit, ticket enforcement and TX lease arbitration all live
/// in the bridges exactly as they do on the point-to-point path.
/// </remarks>
internal sealed class AgentGatewaySession : IAsyncDisposable
{
    private readonly TunnelSession _session;
    private readonly ConnectTicket? _ticket;
    private readonly IDiscoveredRadioProvider _radioProvider;
    private readonly TcpCommandInterceptor _interceptor;
    private readonly UdpPortAllocator _portAllocator;
    private readonly SharedVitaListener _sharedVitaListener;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts = new();
    // Ends the handlers' park once the bridges are disposed, so their channels outlive the bridges.
    private readonly CancellationTokenSource _parkCts = new();

    private TunnelMultiplexer? _multiplexer;
    private GatewayDiscoveryBridge? _discoveryBridge;
    private GatewayRuntimeBridge? _runtimeBridge;
    private GatewayTcpBridge? _tcpBridge;
    private GatewayTxBridge? _txBridge;
    private GatewayVitaMediaBridge? _vitaBridge;
    private GatewayAudioRxChannelAdapter? _audioAdapter;
    private GatewayWaterfallChannelAdapter? _waterfallAdapter;
    private GatewayFFTChannelAdapter? _fftAdapter;
    private GatewayMeterChannelAdapter? _meterAdapter;

    private readonly Lock _vitaLock = new();
    // Lifecycle guard (0 = created, 1 = running, 2 = disposed), so
    // ForceStopTxAsync can ask "already going down?".
    private int _lifecycle;

    public Guid SessionId => _session.SessionId;

    public AgentGatewaySession(
        TunnelSession session,
        ConnectTicket? ticket,
        IDiscoveredRadioProvider radioProvider,
        TcpCommandInterceptor interceptor,
        UdpPortAllocator portAllocator,
        SharedVitaListener sharedVitaListener,
        ILoggerFactory loggerFactory)
    {
        _session = session;
        _ticket = ticket;
        _radioProvider = radioProvider;
        _interceptor = interceptor;
        _portAllocator = portAllocator;
        _sharedVitaListener = sharedVitaListener;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<AgentGatewaySession>();
    }

    /// <summary>Runs the session until the tunnel closes or <see cref="DisposeAsync"/>.</summary>
    public async Task RunAsync()
    {
        // Created→Running only; DisposeAsync reads the previous value, so a session disposed
        // before RunAsync neither registers interceptor keys nor releases them.
        if (Interlocked.CompareExchange(ref _lifecycle, (int)Lifecycle.Running, (int)Lifecycle.Created)
            != (int)Lifecycle.Created)
        {
            return;
        }
        var sessionId = _session.SessionId;

        // Pin this session's VITA RX to the port the radio will stream to.
        var vitaPort = ((IPEndPoint)_sharedVitaListener.Socket!.Client.LocalEndPoint!).Port;
        _portAllocator.RegisterFixedPort(sessionId, vitaPort, 0);
        _interceptor.SetSessionVitaPort(sessionId, vitaPort);
        // Only an explicit true allows TX; a null ticket or a false allowance both block, so the
        // default is refused.
        if (_ticket?.Permissions.TxAllowed != true)
        {
            // Grant-time gate: the interceptor is what turns a
            // missing TX allowance into a refused `xmit`.
            _interceptor.BlockTxForSession(sessionId);
        }
        // An empty or absent band list sets no ceiling here; BuildTxAuthorization then falls back
        // to its default band set for the TX bridge.
        if (_ticket?.Permissions.AllowedBands is { Length: > 0 } allowedBands)
        {
            // Connect-time band ceiling: the operator's consent
            // reaching the wire.
            _interceptor.SetAllowedBands(sessionId, allowedBands);
        }

        // The multiplexer must exist before any channel handler runs, since DisposeAsync disposes
        // it last as the tunnel itself.
        _multiplexer = new TunnelMultiplexer(_session, null, _loggerFactory.CreateLogger<TunnelMultiplexer>());
        _multiplexer.Start();

        try
        {
            await foreach (var channel in _multiplexer.AcceptChannelsAsync(_cts.Token).ConfigureAwait(false))
            {
                // Each channel runs detached so a handler that parks forever does not stop further
                // channels being accepted; failures are caught and logged inside
                // HandleChannelAsync.
                _ = Task.Run(() => HandleChannelAsync(channel));
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown when the tunnel or the session is disposed.
        }
    }

    private async Task HandleChannelAsync(ITunnelChannel channel)
    {
        try
        {
            switch (channel.Type)
            {
                case ChannelType.FlexDiscoveryUdp:
                    await HandleDiscoveryAsync(channel);
                    break;
                case ChannelType.FlexRuntimeUdp:
                    await HandleRuntimeAsync(channel);
                    break;
                case ChannelType.FlexTxUdp:
                    await HandleTxAsync(channel);
                    break;
                case ChannelType.FlexTcpPassthrough:
                    await HandleTcpAsync(channel);
                    break;
                case ChannelType.FlexAudioRxUdp:
                case ChannelType.FlexWaterfallUdp:
                case ChannelType.FlexFFTUdp:
                case ChannelType.FlexMeterUdp:
                    await HandleMediaAsync(channel);
                    break;
                default:
                    _logger.LogDebug("Ignoring unexpected channel type {Type}", channel.Type);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down; the channel is disposed by the finally block.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Channel {Type} handler failed", channel.Type);
        }
        finally
        {
            // Every accepted channel is disposed here whatever its type, including ignored and
            // refused ones such as a TX channel on an RX-only ticket.
            await channel.DisposeAsync();
        }
    }

    private async Task HandleDiscoveryAsync(ITunnelChannel channel)
    {
        var adapter = new GatewayDiscoveryChannelAdapter(
            channel, _loggerFactory.CreateLogger<GatewayDiscoveryChannelAdapter>());

        // When the ticket names a serial, the bridge serves only that radio —
        // the same pin the gateway applies for a connect ticket on the
        // point-to-point path.
        var bridge = new GatewayDiscoveryBridge(
            SessionId,
            SessionId,
            adapter,
            FlexDiscoveryConfig.Default,
            _loggerFactory.CreateLogger<GatewayDiscoveryBridge>(),
            _radioProvider);
        // An empty serial is treated like no serial, leaving the bridge unfiltered.
        if (!string.IsNullOrEmpty(_ticket?.RadioSerial))
        {
            bridge.RadioSerialFilter = _ticket.RadioSerial;
        }

        // The field is published before Start so DisposeAsync can reach the bridge even if Start
        // throws.
        _discoveryBridge = bridge;
        bridge.Start();
        await ParkAsync();
    }

    private async Task HandleRuntimeAsync(ITunnelChannel channel)
    {
        var adapter = new GatewayRuntimeChannelAdapter(
            channel, _loggerFactory.CreateLogger<GatewayRuntimeChannelAdapter>());

        var bridge = new GatewayRuntimeBridge(
            SessionId,
            SessionId,
            adapter,
            FlexRuntimeConfig.Default,
            txGatingPolicy: null,
            _loggerFactory.CreateLogger<GatewayRuntimeBridge>())
        {
            // Tunnel-over-TCP: the point-to-point path waits for the relay's
            // `!sessionready` notice, which never reaches a tunnel session, so
            // the runtime bridge is told the session is ready up front rather
            // than blocking the lease on a notice that cannot arrive.
            SessionReady = true
        };

        _runtimeBridge = bridge;
        bridge.Start();
        await ParkAsync();
    }

    private async Task HandleTcpAsync(ITunnelChannel channel)
    {
        var adapter = new GatewayTcpChannelAdapter(
            channel, SessionId, _loggerFactory.CreateLogger<GatewayTcpChannelAdapter>());

        // The command plane stays at the passthrough policy rather
        // than open. The ticket's TX allowance is enforced where TX actually
        // happens — GatewayTxBridge and the interceptor — not here.
        var bridge = new GatewayTcpBridge(
            SessionId,
            SessionId,
            adapter,
            config: null,
            interceptor: _interceptor,
            _loggerFactory.CreateLogger<GatewayTcpBridge>())
        {
            Policy = TcpPassthroughPolicy.DefaultAllowed(SessionId),
            RadioAddress = ResolveRadioAddress(),

            // The target can appear after we accept the tunnel, so the
            // resolver is handed over as well.
            RadioAddressResolver = ResolveRadioAddress
        };

        _tcpBridge = bridge;
        bridge.Start();
        await ParkAsync();
    }

    private async Task HandleTxAsync(ITunnelChannel channel)
    {
        // TX is consent: an RX-only ticket means no TX channel is
        // ever accepted.
        if (_ticket?.Permissions.TxAllowed != true)
        {
            _logger.LogInformation("TX channel opened for RX-only session {SessionId}; ignoring", SessionId);
            return;
        }

        var adapter = new GatewayTxChannelAdapter(channel, _loggerFactory.CreateLogger<GatewayTxChannelAdapter>());

        var config = new FlexTxConfig
        {
            UseDynamicPorts = false,
            AllowedPorts = new HashSet<int> { FlexRuntimeConfig.DefaultVitaPort }
        };
        var bridge = new GatewayTxBridge(
            SessionId,
            SessionId,
            adapter,
            config,
            billingHook: null,
            _loggerFactory.CreateLogger<GatewayTxBridge>())
        {
            // No billing hook: the tunnel has no ledger, so these facts are
            // asserted up front.
            LeaseActive = true,
            RxChannelsActive = true,
            BillingAllowsTx = true
        };

        var endpoint = ResolveRadioEndpoint();
        // The bridge was built but not stored or started, so leaving here needs no cleanup; the
        // channel is disposed by the caller.
        if (endpoint is null)
        {
            _logger.LogError("No radio endpoint for TX on session {SessionId}", SessionId);
            return;
        }

        // Published before reading the shared socket: if the VITA bridge starts after this point,
        // TryStartVitaBridge finds _txBridge and hands the socket over, so neither ordering leaves
        // TX without it.
        _txBridge = bridge;

        // The radio's reply verdict is addressed to the client's own port, so
        // TX sends from the socket the media path already bound when there is
        // one.
        UdpClient? sharedVitaSocket;
        // The same lock guards _vitaBridge creation, so the socket read here is either absent or
        // from a fully started bridge.
        lock (_vitaLock)
        {
            sharedVitaSocket = _vitaBridge?.SharedSocket;
        }

        bridge.Start(endpoint, sharedVitaSocket);

        // _ticket is non-null here because the TxAllowed check above passed only for a present
        // ticket.
        await bridge.GrantAuthorizationAsync(BuildTxAuthorization(_ticket));

        await ParkAsync();
    }

    private async Task HandleMediaAsync(ITunnelChannel channel)
    {
        // Media channels arrive on separate tasks; the lock makes adapter assignment and the
        // quartet check atomic so exactly one arrival starts the bridge.
        lock (_vitaLock)
        {
            switch (channel.Type)
            {
                case ChannelType.FlexAudioRxUdp:
                    _audioAdapter = new GatewayAudioRxChannelAdapter(channel, _loggerFactory.CreateLogger<GatewayAudioRxChannelAdapter>());
                    break;
                case ChannelType.FlexWaterfallUdp:
                    _waterfallAdapter = new GatewayWaterfallChannelAdapter(channel, _loggerFactory.CreateLogger<GatewayWaterfallChannelAdapter>());
                    break;
                case ChannelType.FlexFFTUdp:
                    _fftAdapter = new GatewayFFTChannelAdapter(channel, _loggerFactory.CreateLogger<GatewayFFTChannelAdapter>());
                    break;
                case ChannelType.FlexMeterUdp:
                    _meterAdapter = new GatewayMeterChannelAdapter(channel, _loggerFactory.CreateLogger<GatewayMeterChannelAdapter>());
                    break;
            }

            // Called on each arrival; only the fourth distinct media channel actually starts the
            // bridge.
            TryStartVitaBridge();
        }

        await ParkAsync();
    }

    /// <summary>
    /// Starts the VITA bridge once the full quartet is open.
    /// </summary>
    /// <remarks>
    /// The bridge cannot run until all four media channels have arrived; no
    /// partial-bridge fallback is attempted.
    ///
    /// TX rides the bridge's socket (see <see cref="HandleTxAsync"/>), so its
    /// adapter need not exist yet when the bridge starts.
    /// </remarks>
    private void TryStartVitaBridge()
    {
        if (_vitaBridge is not null)
        {
            return;
        }

        // A repeated channel of one type replaces the earlier adapter, so two audio channels still
        // count as one of the four.
        if (_audioAdapter is null || _waterfallAdapter is null || _fftAdapter is null || _meterAdapter is null)
        {
            return;
        }

        var bridge = new GatewayVitaMediaBridge(
            SessionId,
            SessionId,
            _audioAdapter,
            _waterfallAdapter,
            _fftAdapter,
            _meterAdapter,
            txChannel: null,
            billingHook: null,
            _portAllocator,
            _loggerFactory.CreateLogger<GatewayVitaMediaBridge>(),
            _interceptor,
            null)
        {
            RadioAddress = ResolveRadioAddress(),

            // By the time a media channel exists the tunnel has a valid
            // ticket and an open relay session.
            SessionReady = true,
            LeaseActive = true,
            RxAllowed = true
        };

        // Named RX: a session that asked for a single DAX
        // channel has the bridge drop the audio streams nobody asked for.
        if (_ticket?.DaxChannel is not null)
        {
            bridge.EnableAudioStreamFiltering();
        }

        // The bridge is abandoned without being stored, so a later media channel arrival can retry
        // once a radio address becomes resolvable.
        if (bridge.RadioAddress is null)
        {
            _logger.LogError("No radio address for VITA media on session {SessionId}", SessionId);
            return;
        }

        _vitaBridge = bridge;
        bridge.StartShared(_sharedVitaListener);

        // TX goes out on the RX media socket rather than one of its own, so
        // the radio's reply verdict reaches the port it is addressed to.
        if (_txBridge is not null)
        {
            _txBridge.SetSharedSocket(bridge.SharedSocket);
        }
    }

    private TxAuthorization BuildTxAuthorization(ConnectTicket ticket)
    {
        // An empty band list falls back to the HF bands plus 6 m; unparseable
        // band names are skipped.
        var defaultBands = new[]
        {
            TxBand.Band160m, TxBand.Band80m, TxBand.Band60m, TxBand.Band40m,
            TxBand.Band30m, TxBand.Band20m, TxBand.Band17m, TxBand.Band15m,
            TxBand.Band12m, TxBand.Band10m, TxBand.Band6m
        };
        // Bands that fail to parse are dropped, so a list of only unknown names yields an empty
        // set rather than the defaults; for example "20m", "foo" gives just Band20m.
        var bands = !ticket.Permissions.AllowedBands.IsDefaultOrEmpty
            ? ticket.Permissions.AllowedBands.Select(TryParseBand)
                .Where(v => v.HasValue).Select(v => v!.Value).ToArray()
            : defaultBands;

        // Permissive placeholder identity.
        return new TxAuthorization
        {
            SessionId = SessionId,
            Callsign = "TUNNEL-USER",
            LicenseClass = LicenseClass.Extra,
            MaxPowerWatts = ticket.Permissions.MaxPowerWatts > 0 ? ticket.Permissions.MaxPowerWatts : 100,
            AllowedBands = bands.ToHashSet(),
            AllowedModes = Enum.GetValues<TxMode>().ToHashSet(),
            State = TxAuthorizationState.Granted
        };
    }

    private static TxBand? TryParseBand(string band)
    {
        // Matching ignores surrounding spaces and case, so " 20M " parses as Band20m.
        return band.Trim().ToLowerInvariant() switch
        {
            "160m" => TxBand.Band160m,
            "80m" => TxBand.Band80m,
            "60m" => TxBand.Band60m,
            "40m" => TxBand.Band40m,
            "30m" => TxBand.Band30m,
            "20m" => TxBand.Band20m,
            "17m" => TxBand.Band17m,
            "15m" => TxBand.Band15m,
            "12m" => TxBand.Band12m,
            "10m" => TxBand.Band10m,
            "6m" => TxBand.Band6m,
            "2m" => TxBand.Band2m,
            "70cm" => TxBand.Band70cm,
            _ => null
        };
    }

    /// <summary>
    /// Resolves the target radio's IP, preferring the address the ticket
    /// carries over locally discovered radios.
    /// </summary>
    private IPAddress? ResolveRadioAddress()
    {
        var radio = FindRadio();
        return radio is not null && IPAddress.TryParse(radio.IpAddress, out var ip) ? ip : null;
    }

    private IPEndPoint? ResolveRadioEndpoint()
    {
        var address = ResolveRadioAddress();
        // The radio's own VITA port, the only port FlexTxConfig allows.
        return address is not null ? new IPEndPoint(address, FlexRuntimeConfig.DefaultVitaPort) : null;
    }

    private DiscoveredRadioInfo? FindRadio()
    {
        // The ticket wins: the cloud has already decided which radio this
        // operator may reach, and consulting the provider first would let a
        // stale discovered radio answer for a different one.
        if (!string.IsNullOrEmpty(_ticket?.RadioIpAddress) && IPAddress.TryParse(_ticket.RadioIpAddress, out _))
        {
            return new DiscoveredRadioInfo
            {
                SerialNumber = _ticket.RadioSerial ?? "TICKET",
                Model = "FLEX",
                IpAddress = _ticket.RadioIpAddress
            };
        }

        var radios = _radioProvider.GetDiscoveredRadios();
        if (!string.IsNullOrEmpty(_ticket?.RadioSerial))
        {
            // A ticket that names a serial reaches only that radio; none discovered gives null.
            return radios.FirstOrDefault(r =>
                string.Equals(r.SerialNumber, _ticket.RadioSerial, StringComparison.OrdinalIgnoreCase));
        }
        // A ticket without a serial uses the first discovered radio; an empty list gives null.
        return radios.Count > 0 ? radios[0] : null;
    }

    private async Task ParkAsync()
    {
        // The session's lifetime is the tunnel's; a bridge returning must not
        // tear the others down, so each handler parks until shutdown.
        try
        {
            // Cancellation of _parkCts by DisposeAsync is the only thing that ends the park.
            await Task.Delay(Timeout.Infinite, _parkCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Force-stops TX ahead of a ticket revocation.
    /// </summary>
    /// <remarks>
    /// The interceptor block is what refuses the next <c>xmit</c>, and the
    /// owned command connection's <c>xmit 0</c> drops the radio key from the
    /// agent side immediately; the TX bridge's authorization is then revoked.
    /// </remarks>
    public async Task ForceStopTxAsync(string reason)
    {
        // A disposed session has handed its bridge sockets back; force-stopping
        // then would send through a socket another session may already have taken.
        if (Volatile.Read(ref _lifecycle) == (int)Lifecycle.Disposed)
        {
            return;
        }
        // The interceptor block comes first so a new xmit from the client is refused before the
        // radio is unkeyed.
        _interceptor.BlockTxForSession(SessionId);
        // Fields are copied once so a concurrent assignment cannot change which bridge receives
        // both the null check and the call.
        var tcpBridge = _tcpBridge;
        var txBridge = _txBridge;
        if (tcpBridge is not null)
        {
            await tcpBridge.SendCommandToRadioAsync("xmit 0");
        }
        if (txBridge is not null)
        {
            await txBridge.RevokeAuthorizationAsync(reason);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange makes disposal single-winner, so the interceptor state the
        // session owns is released exactly once.
        var ranBeforeDispose =
            Interlocked.Exchange(ref _lifecycle, (int)Lifecycle.Disposed) == (int)Lifecycle.Running;
        if (!_cts.IsCancellationRequested)
        {
            await _cts.CancelAsync();
        }

        // Only a session that ran registered these keys, so only it releases them.
        if (ranBeforeDispose)
        {
            _interceptor.UnblockTxForSession(SessionId);
            _interceptor.ReleaseSessionMeters(SessionId);
            _interceptor.ReleaseSessionBands(SessionId);
            _interceptor.ReleaseSessionVitaPort(SessionId);
            _portAllocator.ReleaseSession(SessionId);
        }

        // Bridges go before their adapters and the multiplexer last, so no bridge is left writing
        // to a disposed channel or tunnel.
        await SafeDisposeAsync(_discoveryBridge);
        await SafeDisposeAsync(_runtimeBridge);
        await SafeDisposeAsync(_tcpBridge);
        await SafeDisposeAsync(_txBridge);
        await SafeDisposeAsync(_vitaBridge);
        await SafeDisposeAsync(_audioAdapter);
        await SafeDisposeAsync(_waterfallAdapter);
        await SafeDisposeAsync(_fftAdapter);
        await SafeDisposeAsync(_meterAdapter);
        // Only now do the parked handlers return and dispose their channels.
        if (!_parkCts.IsCancellationRequested)
        {
            await _parkCts.CancelAsync();
        }
        await SafeDisposeAsync(_multiplexer);
        // Disposing the multiplexer leaves the tunnel itself open; closing it ends the session on
        // the operator's side as well.
        if (ranBeforeDispose)
        {
            await _session.CloseAsync(ReasonCodes.Close.NormalClose);
        }

        _cts.Dispose();
        _parkCts.Dispose();
    }

    private async ValueTask SafeDisposeAsync(IAsyncDisposable? disposable)
    {
        if (disposable is null)
        {
            return;
        }
        try
        {
            await disposable.DisposeAsync();
        }
        catch (Exception ex)
        {
            // One failed bridge must not strand the others (and above all not
            // the multiplexer — that is the tunnel).
            _logger.LogWarning(ex, "Error disposing {Type}", disposable.GetType().Name);
        }
    }

    private enum Lifecycle
    {
        Created = 0,
        Running = 1,
        Disposed = 2
    }
}
