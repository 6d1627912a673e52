using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel;
using ConnectivityPlane.Tunnel.Crypto;
using System.Collections.Immutable;
using System.Net;
using ConnectivityPlane.Tunnel.Framing;
using ConnectivityPlane.Tunnel.Multiplexing;
using ConnectivityPlane.Tunnel.Transport;
using DesktopClient.Api;
using Microsoft.Extensions.Logging;

using ConnectivityPlane.Tunnel.Buffers;
using System.Net.Sockets;

namespace DesktopClient.Tunnel;

/// <summary>
/// Orchestrates the UDP transport + tunnel session for the desktop client.
/// Coordinates connection setup, multiplexing, and I/O routing.
/// </summary>
public sealed class TunnelOrchestrator : IAsyncDisposable
{
    private readonly INoiseHandshakeFactory _handshakeFactory;
    private readonly TunnelSessionOptions _sessionOptions;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ILogger<TunnelOrchestrator>? _logger;
    private readonly bool _enableCompression;

    private TunnelClient? _client;
    private ITunnelTransport? _transport;
    private TunnelSession? _session;
    private TunnelMultiplexer? _multiplexer;
    /// <summary>
    /// Moves from Disconnected to Connecting, then to Connected or Failed. Failed returns to
    /// Disconnected only through DisconnectAsync, via Disconnecting.
    /// </summary>
    private TunnelOrchestratorState _state;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;
    private bool _disposed;

    /// <summary>Current state.</summary>
    public TunnelOrchestratorState State => _state;

    /// <summary>The tunnel session (null when disconnected).</summary>
    public TunnelSession? Session => _session;

    /// <summary>Event raised when state changes.</summary>
    public event Action<TunnelOrchestratorState>? StateChanged;

    /// <summary>Event raised when tunnel is closed.</summary>
    public event Action<int>? TunnelClosed;

    /// <summary>Gets whether compression is enabled for this orchestrator.</summary>
    public bool EnableCompression => _enableCompression;
    
    /// <summary>The multiplexer providing access to all I/O channels (null when disconnected).</summary>
    public ITunnelMultiplexer? Multiplexer => _multiplexer;

    public TunnelOrchestrator(
        INoiseHandshakeFactory handshakeFactory,
        TunnelSessionOptions? sessionOptions = null,
        ILoggerFactory? loggerFactory = null,
        bool enableCompression = false)
    {
        _handshakeFactory = handshakeFactory;
        // A null argument gets default session options.
        _sessionOptions = sessionOptions ?? new TunnelSessionOptions();
        _loggerFactory = loggerFactory;
        _logger = loggerFactory?.CreateLogger<TunnelOrchestrator>();
        _enableCompression = enableCompression;
    }

    /// <summary>
    /// Connects to the gateway and establishes the tunnel session.
    /// </summary>
    /// <param name="gatewayEndpoint">Gateway endpoint (e.g., "203.0.113.4:51820").</param>
    /// <param name="gatewayPublicKey">Gateway's public key.</param>
    /// <param name="ticket">Signed connection ticket.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Connection result.</returns>
    public async Task<TunnelConnectionResult> ConnectAsync(
        string gatewayEndpoint,
        byte[] gatewayPublicKey,
        byte[] ticket,
        CancellationToken cancellationToken = default)
    {
        // Only Disconnected is accepted, so after a Failed attempt the caller must call
        // DisconnectAsync before connecting again.
        if (_state != TunnelOrchestratorState.Disconnected)
        {
            throw new InvalidOperationException($"Cannot connect in state {_state}");
        }

        SetState(TunnelOrchestratorState.Connecting);
        _logger?.LogInformation("Connecting to gateway {Endpoint}", gatewayEndpoint);

        try
        {
            // Resolve endpoint
            var endpoints = ParseEndpoint(gatewayEndpoint);
            if (endpoints.Count == 0)
            {
                _logger?.LogError("Invalid gateway endpoint: {Endpoint}", gatewayEndpoint);
                SetState(TunnelOrchestratorState.Failed);
                return TunnelConnectionResult.Failed(ReasonCodes.Transport.AllCandidatesFailed);
            }

            // Create transport
            var transport = new UdpTransport();
            // The socket is bound for IPv4 only.
            transport.BindAny(AddressFamily.InterNetwork);
            _transport = transport;

            // Create client and connect
            _client = new TunnelClient(
                _handshakeFactory,
                _sessionOptions,
                _loggerFactory?.CreateLogger<TunnelClient>());

            var result = await _client.ConnectAsync(
                _transport,
                endpoints,
                gatewayPublicKey,
                ticket,
                cancellationToken).ConfigureAwait(false);

            if (!result.Success || result.Session is null)
            {
                _logger?.LogWarning("Failed to connect to gateway: {ReasonCode}", result.ReasonCode);
                // Resources go before the state change, so StateChanged(Failed) handlers see
                // nothing half-open.
                await CleanupAsync();
                SetState(TunnelOrchestratorState.Failed);
                return result;
            }

            _session = result.Session;

            // Start background receive loop
            _receiveCts = new CancellationTokenSource();
            // The loop starts before the multiplexer and the ping. Incoming packets reach the
            // session only through this loop, so the pong could not arrive without it.
            _receiveTask = ReceiveLoopAsync(_receiveCts.Token);

            // Create and start multiplexer with compression option
            var muxOptions = new TunnelMultiplexerOptions
            {
                EnableCompression = _enableCompression
            };
            _multiplexer = new TunnelMultiplexer(
                _session,
                muxOptions,
                _loggerFactory?.CreateLogger<TunnelMultiplexer>());
            _multiplexer.Start();
            _multiplexer.Closed += OnMultiplexerClosed;

            // Verify tunnel connectivity with a ping before considering the connection established
            await VerifyConnectivityAsync(cancellationToken).ConfigureAwait(false);

            // Connected is set even when the ping got no pong, since the check is best-effort.
            SetState(TunnelOrchestratorState.Connected);
            _logger?.LogInformation("Connected to gateway, session {SessionId}", _session.SessionId);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Connection failed");
            await CleanupAsync();
            SetState(TunnelOrchestratorState.Failed);
            // Cleanup has already run and the state is Failed; the original exception, including
            // cancellation, reaches the caller.
            throw;
        }
    }

    /// <summary>
    /// Connects to the gateway using NAT-traversal candidates provided by the server.
    /// If candidates carry a gateway public key and a NAT traversal context is given,
    /// UDP hole-punching is prepared first. Falls back through the remaining candidates
    /// if a handshake fails.
    /// </summary>
    /// <param name="candidates">ICE candidates from the discovery service.</param>
    /// <param name="gatewayPublicKey">Gateway's public key, used when a candidate carries none.</param>
    /// <param name="ticket">Signed connection ticket.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="nat">Optional NAT traversal context used to prepare hole-punching.</param>
    /// <returns>Connection result.</returns>
    public async Task<TunnelConnectionResult> ConnectWithCandidatesAsync(
        ImmutableArray<IceCandidateDto> candidates,
        byte[] gatewayPublicKey,
        byte[] ticket,
        CancellationToken cancellationToken = default,
        NatTraversalContext? nat = null)
    {
        if (_state != TunnelOrchestratorState.Disconnected)
        {
            throw new InvalidOperationException($"Cannot connect in state {_state}");
        }

        SetState(TunnelOrchestratorState.Connecting);
        _logger?.LogInformation("Connecting to gateway using {CandidateCount} ICE candidates", candidates.Length);

        try
        {
            var remaining = candidates;
            TunnelConnectionResult? lastResult = null;

            // If candidates with a gateway public key are present and we have NAT traversal
            // information, perform hole-punching before the handshake so the punched socket
            // can be reused as the tunnel transport.
            UdpTransport? punchedTransport = null;
            if (nat is not null)
            {
                // Only candidates that carry their own gateway key are offered for hole-punching.
                // punchedTransport stays null when nat is null or none carry a key.
                var keyedCandidates = candidates.Where(c => !string.IsNullOrEmpty(c.GatewayPublicKeyBase64)).ToList();
                if (keyedCandidates.Count > 0)
                {
                    var coordinator = new NatTraversalCoordinator(
                        _loggerFactory?.CreateLogger<NatTraversalCoordinator>());
                    punchedTransport = await coordinator.PrepareAsync(
                        keyedCandidates,
                        nat,
                        cancellationToken).ConfigureAwait(false);
                }
            }

            while (!remaining.IsDefaultOrEmpty)
            {
                // A fresh iterator is made on each pass over the shrinking list, and it gets the
                // punched socket only until the first handshake fails.
                CandidateIterator iter = new(_loggerFactory?.CreateLogger<CandidateIterator>())
                    { PunchedTransport = punchedTransport };
                var transportResult = await iter.TryConnectAsync(
                    remaining,
                    CandidateIterator.DefaultCandidateTimeout,
                    cancellationToken).ConfigureAwait(false);

                if (!transportResult.Success || transportResult.Transport is null)
                {
                    _logger?.LogWarning("No transport established from {Count} remaining candidates: {Error}",
                        remaining.Length, transportResult.ErrorMessage);
                    break;
                }

                // UsedCandidate is assumed to be set whenever a transport came back.
                var usedCandidate = transportResult.UsedCandidate!;
                _transport = transportResult.Transport;

                _logger?.LogInformation(
                    "Transport connected via {TransportType} to {Address}:{Port}",
                    transportResult.TransportType,
                    usedCandidate.Address,
                    usedCandidate.Port);

                // Determine the public key: prefer the candidate-specific one (for punched connections)
                var currentGatewayPublicKey = !string.IsNullOrEmpty(usedCandidate.GatewayPublicKeyBase64)
                    ? Convert.FromBase64String(usedCandidate.GatewayPublicKeyBase64)
                    : gatewayPublicKey;

                // Perform the tunnel handshake on the established transport
                _client = new TunnelClient(
                    _handshakeFactory,
                    _sessionOptions,
                    _loggerFactory?.CreateLogger<TunnelClient>());

                // IPAddress.Parse throws for anything but a literal address. That exception ends
                // the whole attempt in the outer catch rather than moving on to the next
                // candidate, and an invalid base64 key above does the same.
                var gatewayEp = new IPEndPoint(
                    IPAddress.Parse(usedCandidate.Address),
                    usedCandidate.Port);

                lastResult = await _client.ConnectAsync(
                    _transport,
                    [gatewayEp],
                    currentGatewayPublicKey,
                    ticket,
                    cancellationToken).ConfigureAwait(false);

                if (lastResult.Success && lastResult.Session is not null)
                {
                    _session = lastResult.Session;
                    break;
                }

                // Handshake failed on this candidate — try the next one (e.g. relay fallback).
                _logger?.LogWarning(
                    "Handshake failed on {Address}:{Port} ({ReasonCode}); trying next candidate",
                    usedCandidate.Address, usedCandidate.Port, lastResult.ReasonCode);

                await CleanupTransportOnlyAsync();
                // The socket released just above may be the punched one, so later iterators are
                // not handed it again.
                punchedTransport = null;

                // Remove the failed candidate from our working list so we don't retry it.
                remaining = remaining
                    .Where(c => !(c.Address == usedCandidate.Address
                        && c.Port == usedCandidate.Port
                        && c.Transport == usedCandidate.Transport))
                    .ToImmutableArray();
            }

            // After the loop, _session is non-null only on the success break. lastResult stays
            // null when no transport could be established at all, giving the same 6101 code as an
            // unusable endpoint string.
            if (_session is null)
            {
                await CleanupAsync();
                SetState(TunnelOrchestratorState.Failed);
                return lastResult ?? TunnelConnectionResult.Failed(ReasonCodes.Transport.AllCandidatesFailed);
            }

            // Non-null here, because _session is only ever set from lastResult.
            var result = lastResult!;

            // Start background receive loop
            _receiveCts = new CancellationTokenSource();
            _receiveTask = ReceiveLoopAsync(_receiveCts.Token);

            // Create and start multiplexer with compression option
            var muxOptions = new TunnelMultiplexerOptions
            {
                EnableCompression = _enableCompression
            };
            _multiplexer = new TunnelMultiplexer(
                _session,
                muxOptions,
                _loggerFactory?.CreateLogger<TunnelMultiplexer>());
            _multiplexer.Start();
            _multiplexer.Closed += OnMultiplexerClosed;

            // Verify tunnel connectivity with a ping before considering the connection established
            await VerifyConnectivityAsync(cancellationToken).ConfigureAwait(false);

            SetState(TunnelOrchestratorState.Connected);
            _logger?.LogInformation("Connected to gateway, session {SessionId}", _session.SessionId);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Connection with candidates failed");
            await CleanupAsync();
            SetState(TunnelOrchestratorState.Failed);
            throw;
        }
    }

    /// <summary>
    /// Opens a discovery channel.
    /// </summary>
    public async Task<DiscoveryChannelAdapter> OpenDiscoveryChannelAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        _logger?.LogDebug("Opening discovery channel");

        var channel = await _multiplexer!.OpenChannelAsync(
            ChannelType.FlexDiscoveryUdp,
            ChannelId.FlexDiscovery,
            cancellationToken).ConfigureAwait(false);

        return new DiscoveryChannelAdapter(channel, _loggerFactory?.CreateLogger<DiscoveryChannelAdapter>());
    }

    /// <summary>
    /// Opens a runtime channel.
    /// </summary>
    public async Task<RuntimeChannelAdapter> OpenRuntimeChannelAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        _logger?.LogDebug("Opening runtime channel");

        var channel = await _multiplexer!.OpenChannelAsync(
            ChannelType.FlexRuntimeUdp,
            ChannelId.FlexRuntime,
            cancellationToken).ConfigureAwait(false);

        return new RuntimeChannelAdapter(channel, _loggerFactory?.CreateLogger<RuntimeChannelAdapter>());
    }

    /// <summary>
    /// Opens a TCP passthrough channel.
    /// </summary>
    public async Task<TcpChannelAdapter> OpenTcpChannelAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _logger?.LogDebug("Opening TCP passthrough channel");
        var channel = await _multiplexer!.OpenChannelAsync(
            ChannelType.FlexTcpPassthrough,
            ChannelId.FlexTcp,
            cancellationToken).ConfigureAwait(false);
        return new TcpChannelAdapter(channel, _session!.SessionId, _loggerFactory?.CreateLogger<TcpChannelAdapter>());
    }

    /// <summary>
    /// Opens an audio RX data channel.
    /// </summary>
    public async Task<AudioRxChannelAdapter> OpenAudioRxChannelAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        _logger?.LogDebug("Opening audio RX channel");

        var channel = await _multiplexer!.OpenChannelAsync(
            ChannelType.FlexAudioRxUdp,
            ChannelId.FlexAudioRx,
            cancellationToken).ConfigureAwait(false);

        return new AudioRxChannelAdapter(channel, _loggerFactory?.CreateLogger<AudioRxChannelAdapter>());
    }

    /// <summary>
    /// Opens a waterfall data channel.
    /// </summary>
    public async Task<WaterfallChannelAdapter> OpenWaterfallChannelAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        _logger?.LogDebug("Opening waterfall channel");

        var channel = await _multiplexer!.OpenChannelAsync(
            ChannelType.FlexWaterfallUdp,
            ChannelId.FlexWaterfall,
            cancellationToken).ConfigureAwait(false);

        return new WaterfallChannelAdapter(channel, _loggerFactory?.CreateLogger<WaterfallChannelAdapter>());
    }

    /// <summary>
    /// Opens an FFT data channel.
    /// </summary>
    public async Task<FFTChannelAdapter> OpenFFTChannelAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        _logger?.LogDebug("Opening FFT channel");

        var channel = await _multiplexer!.OpenChannelAsync(
            ChannelType.FlexFFTUdp,
            ChannelId.FlexFFT,
            cancellationToken).ConfigureAwait(false);

        return new FFTChannelAdapter(channel, _loggerFactory?.CreateLogger<FFTChannelAdapter>());
    }

    /// <summary>
    /// Opens a meter channel.
    /// </summary>
    public async Task<MeterChannelAdapter> OpenMeterChannelAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        _logger?.LogDebug("Opening meter channel");

        var channel = await _multiplexer!.OpenChannelAsync(
            ChannelType.FlexMeterUdp,
            ChannelId.FlexMeter,
            cancellationToken).ConfigureAwait(false);

        return new MeterChannelAdapter(channel, _loggerFactory?.CreateLogger<MeterChannelAdapter>());
    }

    /// <summary>
    /// Opens a TX data channel.
    /// </summary>
    public async Task<TxChannelAdapter> OpenTxChannelAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        _logger?.LogDebug("Opening TX channel");

        var channel = await _multiplexer!.OpenChannelAsync(
            ChannelType.FlexTxUdp,
            ChannelId.FlexTx,
            cancellationToken).ConfigureAwait(false);

        return new TxChannelAdapter(channel, _loggerFactory?.CreateLogger<TxChannelAdapter>());
    }

    /// <summary>
    /// Verifies tunnel connectivity by sending a ping and waiting for the pong response.
    /// If the gateway doesn't respond, the connection still proceeds; this is a best-effort check.
    /// </summary>
    private async Task VerifyConnectivityAsync(CancellationToken cancellationToken)
    {
        if (_session is null) return;

        _logger?.LogDebug("Verifying tunnel connectivity with ping...");
        // An exception from the ping, including cancellation, propagates to the connect method's
        // catch, which cleans up and leaves the state Failed.
        var rtt = await _session.PingAsync(cancellationToken).ConfigureAwait(false);
        if (rtt.HasValue)
        {
            _logger?.LogInformation("Tunnel connectivity verified, RTT={Rtt:F1}ms", rtt.Value.TotalMilliseconds);
        }
        else
        {
            _logger?.LogWarning("Tunnel connectivity check failed (no pong received), proceeding anyway");
        }
    }

    /// <summary>
    /// Disconnects from the gateway and cleans up resources.
    /// </summary>
    public async Task DisconnectAsync()
    {
        // Safe to call repeatedly. From Failed or Connecting it still runs the full cleanup.
        if (_state == TunnelOrchestratorState.Disconnected)
        {
            return;
        }

        SetState(TunnelOrchestratorState.Disconnecting);
        _logger?.LogInformation("Disconnecting from gateway");

        await CleanupAsync();

        SetState(TunnelOrchestratorState.Disconnected);
        _logger?.LogInformation("Disconnected");
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        if (_transport is null || _session is null)
        {
            _logger?.LogError("Receive loop cannot start - transport or session is null");
            return;
        }

        _logger?.LogInformation("Client receive loop started for session {SessionId}", _session.SessionId);

        long totalReceived = 0;
        long accepted = 0;
        long rejected = 0;
        long lastLoggedAt = 0;

        try
        {
            // The loop also ends when the session goes inactive. That ending changes no state and
            // releases nothing; cleanup happens only in CleanupAsync.
            while (!cancellationToken.IsCancellationRequested && _session.IsActive)
            {
                // Rent a buffer for receiving
                PooledBuffer? buffer = null;
                try
                {
                    // A new buffer is rented on every pass, because an accepted buffer leaves with
                    // its packet and is not returned here.
                    buffer = PooledBuffer.Rent(PooledBuffer.ReceiveBufferSize); // Max packet size
                    var transportResult = await _transport.ReceiveAsync(buffer.Value.Memory, cancellationToken).ConfigureAwait(false);
                    totalReceived++;

                    // Logs the first three packets, then one packet in every thousand. Example:
                    // lastLoggedAt is 3 after packet #3, so the next log is at #1003 and the one
                    // after at #2003.
                    if (totalReceived <= 3 || (totalReceived - lastLoggedAt) >= 1000)
                    {
                        _logger?.LogDebug(
                            "Received packet #{Count}, {Bytes} bytes from transport (accepted={Accepted}, rejected={Rejected})",
                            totalReceived, transportResult.BytesReceived, accepted, rejected);
                        lastLoggedAt = totalReceived;
                    }

                    // Parse packet header
                    var span = buffer.Value.Span.Slice(0, transportResult.BytesReceived);
                    TunnelPacketHeader header = default;
                    // A datagram without a readable tunnel header is dropped; its buffer is
                    // released by the finally block.
                    if (!TunnelPacketHeader.TryReadFrom(span, out header))
                    {
                        _logger?.LogWarning("Received malformed packet #{Count}, {Bytes} bytes", totalReceived, transportResult.BytesReceived);
                        // Not a valid tunnel packet - drop
                        continue;
                    }

                    // Create received packet and pass to session
                    var receivedPacket = new ConnectivityPlane.Tunnel.Framing.TunnelReceivedPacket(
                        header,
                        buffer.Value,
                        transportResult.BytesReceived - TunnelPacketHeader.HeaderSize);

                    // Process - session will handle dispatch via event
                    if (await _session.ProcessIncomingPacketAsync(receivedPacket).ConfigureAwait(false))
                    {
                        accepted++;
                        // The session now owns the buffer, so the local is cleared to keep the
                        // finally block from disposing it a second time.
                        buffer = null;
                    }
                    else
                    {
                        rejected++;
                        // A rejected packet is disposed as a whole, since it was built around the
                        // buffer; clearing the local afterwards prevents a second disposal in the
                        // finally block.
                        receivedPacket.Dispose();
                        buffer = null;
                    }
                }
                catch (SocketException ex)
                {
                    // A UDP socket reports an earlier send's error, such as a port-unreachable
                    // reset, on a later receive; the socket still works, so receiving goes on.
                    _logger?.LogWarning("Client receive error after {Count} packets: {Error}", totalReceived, ex.Message);
                }
                finally
                {
                    // Only buffers the loop still owns reach this point: a malformed packet (the
                    // continue still runs this block) or an exception from the receive or parse.
                    buffer?.Dispose();
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger?.LogInformation("Client receive loop cancelled after {Count} packets (accepted={Accepted}, rejected={Rejected})", totalReceived, accepted, rejected);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Client receive loop error after {Count} packets", totalReceived);
        }

        _logger?.LogInformation("Client receive loop ended, total={Total}, accepted={Accepted}, rejected={Rejected}, session active={Active}", totalReceived, accepted, rejected, _session?.IsActive ?? false);
    }

    private void OnMultiplexerClosed(int reasonCode)
    {
        _logger?.LogWarning("Multiplexer closed unexpectedly: {ReasonCode}", reasonCode);
        
        // Close the orchestrator if multiplexer closed unexpectedly
        if (_state == TunnelOrchestratorState.Connected)
        {
            // Moves to Failed without releasing anything. The session, transport and loop stay
            // allocated until DisconnectAsync runs.
            SetState(TunnelOrchestratorState.Failed);
            TunnelClosed?.Invoke(reasonCode);
        }
    }

    private void EnsureConnected()
    {
        // Both conditions are checked. After an unexpected multiplexer close the state is Failed,
        // so channel opens throw even though _multiplexer is still set.
        if (_state != TunnelOrchestratorState.Connected || _multiplexer is null)
        {
            throw new InvalidOperationException("Not connected");
        }
    }

    private async Task CleanupAsync()
    {
        // Cancel receive loop
        if (_receiveCts is not null)
        {
            // The order matters. The loop is cancelled and awaited before anything is disposed, so
            // no receive is outstanding when the transport goes away. _session is only nulled
            // after the loop has finished, because the loop reads the field on every pass.
            await _receiveCts.CancelAsync();
            if (_receiveTask is not null)
            {
                try
                {
                    // ReceiveLoopAsync catches every exception itself, so this catch only guards
                    // against a cancellation surfacing from the task.
                    await _receiveTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
            _receiveCts.Dispose();
            // Cleared so that a later connect can start a fresh receive loop.
            _receiveCts = null;
            _receiveTask = null;
        }

        // Stop multiplexer
        if (_multiplexer is not null)
        {
            // The handler is detached before disposal, so a Closed raised while the multiplexer is
            // being disposed is not handled as an unexpected close.
            _multiplexer.Closed -= OnMultiplexerClosed;
            await _multiplexer.DisposeAsync();
            _multiplexer = null;
        }

        // Clear session
        _session = null;

        // Dispose client
        if (_client is not null)
        {
            await _client.DisposeAsync();
            _client = null;
        }

        // Dispose transport
        if (_transport is not null)
        {
            await _transport.DisposeAsync();
            _transport = null;
        }
    }

    /// <summary>
    /// Disposes only the client/transport resources without resetting the orchestrator state.
    /// Used between candidate attempts in the ConnectWithCandidatesAsync fallback loop.
    /// </summary>
    private async Task CleanupTransportOnlyAsync()
    {
        // Unlike CleanupAsync, this leaves _state, _session, the receive loop and the multiplexer
        // untouched; between candidates none of those exist yet.
        if (_client is not null)
        {
            await _client.DisposeAsync();
            _client = null;
        }

        if (_transport is not null)
        {
            await _transport.DisposeAsync();
            _transport = null;
        }
    }

    /// <summary>
    /// Handlers run synchronously inside the call, and only when the state actually changes.
    /// </summary>
    private void SetState(TunnelOrchestratorState newState)
    {
        if (_state != newState)
        {
            _state = newState;
            StateChanged?.Invoke(newState);
        }
    }

    private static List<EndPoint> ParseEndpoint(string endpoint)
    {
        var endpoints = new List<EndPoint>();
        // Exactly one colon is accepted, as host:port. A bare IPv6 literal has several colons and
        // yields an empty list, which the caller reports as code 6101.
        var parts = endpoint.Split(':');
        
        // The port has no range check here. IPEndPoint throws for a value outside 0–65535, and
        // ConnectAsync's catch turns that into Failed and rethrows.
        if (parts.Length != 2 || !int.TryParse(parts[1], out var port))
        {
            return endpoints;
        }

        var host = parts[0];

        // Try parsing as IP address directly
        if (IPAddress.TryParse(host, out var ip))
        {
            endpoints.Add(new IPEndPoint(ip, port));
        }
        else
        {
            // Try DNS resolution
            try
            {
                // A synchronous lookup that blocks the calling thread. A failed lookup and a name
                // with no addresses both leave the list empty.
                var addresses = Dns.GetHostAddresses(host);
                foreach (var addr in addresses)
                {
                    endpoints.Add(new IPEndPoint(addr, port));
                }
            }
            catch
            {
                // DNS resolution failed
            }
        }

        return endpoints;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Only the first call disconnects; later calls return at once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        await DisconnectAsync();
    }
}
