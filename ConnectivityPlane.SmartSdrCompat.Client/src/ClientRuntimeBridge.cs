using ConnectivityPlane.Contracts;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// Client-side runtime bridge that forwards FlexRadio UDP traffic over the tunnel.
/// 
/// Flow: FlexLib → local UDP → Client bridge → tunnel → Gateway → Radio
///       Radio → Gateway → tunnel → Client bridge → local UDP → FlexLib
/// </summary>
public sealed class ClientRuntimeBridge : IAsyncDisposable
{
    /// <summary>
    /// Drop reason codes recorded in stats; ReasonNoActiveSession covers both "session not ready"
    /// and "lease not active".
    /// </summary>
    private const int ReasonUnsupportedPort = ReasonCodes.FlexRuntime.UnsupportedPort;
    private const int ReasonNoActiveSession = ReasonCodes.FlexRuntime.SessionNotReady;

    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Keyed by destination port; key 0 holds the one unbound sending socket created by Start.
    /// </summary>
    private readonly Dictionary<int, UdpClient> _localSockets = new();
    private readonly List<Task> _receiveTasks = new();
    private readonly IRuntimeChannel _channel;
    private readonly FlexRuntimeConfig _config;
    private readonly FlexRuntimePortPolicy _policy;
    private readonly ILogger<ClientRuntimeBridge>? _logger;
    private readonly FlexRuntimeStats _stats = new();
    
    private ClientRuntimeBridgeState _state = ClientRuntimeBridgeState.Stopped;
    private bool _disposed;

    // Debug counters for packet tracing
    private long _packetsToGateway;
    /// <summary>
    /// Used only to throttle the packet trace logs; updated with Interlocked.
    /// </summary>
    private long _packetsFromGateway;

    /// <summary>
    /// Indicates whether the lease is still active.
    /// </summary>
    public bool LeaseActive { get; set; } = true;

    /// <summary>
    /// Current state of the bridge.
    /// </summary>
    public ClientRuntimeBridgeState State => _state;

    /// <summary>
    /// Statistics for this bridge.
    /// </summary>
    public FlexRuntimeStats Stats => _stats;

    /// <summary>
    /// Session ID this bridge is associated with.
    /// </summary>
    public Guid SessionId { get; }

    /// <summary>
    /// Whether the session is ready (gateway has endpoint info).
    /// </summary>
    public bool SessionReady { get; set; }

    /// <summary>
    /// A null config falls back to FlexRuntimeConfig.Default, and the port policy is always built
    /// from the resolved config.
    /// </summary>
    public ClientRuntimeBridge(
        Guid sessionId,
        IRuntimeChannel channel,
        FlexRuntimeConfig? config = null,
        ILogger<ClientRuntimeBridge>? logger = null)
    {
        SessionId = sessionId;
        _channel = channel;
        _config = config ?? FlexRuntimeConfig.Default;
        _policy = new FlexRuntimePortPolicy(_config);
        _logger = logger;
    }

    /// <summary>
    /// Start the runtime bridge.
    /// </summary>
    public void Start()
    {
        // Start runs only from Stopped; after Failed a new instance is needed.
        if (_state != ClientRuntimeBridgeState.Stopped)
        {
            throw new InvalidOperationException($"Cannot start in state {_state}");
        }

        _state = ClientRuntimeBridgeState.Starting;
        _logger?.LogInformation("Starting client runtime bridge for session {SessionId}", SessionId);

        try
        {
            // StopAsync cancelled the token, so a restart needs a new one.
            if (_cts.IsCancellationRequested && !_disposed)
            {
                _cts.Dispose();
                _cts = new CancellationTokenSource();
            }

            // Create the socket for sending (ephemeral port, not bound to a specific FlexLib port)
            var sendSocket = new UdpClient();
            // The socket is unbound, so the operating system picks a port on the first send and
            // the FlexLib ports stay free for FlexLib.
            _localSockets[0] = sendSocket; // Special key for sending socket

            _logger?.LogInformation("Runtime bridge using ephemeral port for sending (not binding to {Ports} to avoid conflict with FlexLib)", 
                string.Join(", ", _config.AllowedPorts));

            // Start tunnel receive loop only (we only relay received traffic, not transmit)
            _receiveTasks.Add(ReceiveTunnelAsync(_cts.Token));

            _state = ClientRuntimeBridgeState.Running;
            // Counts dictionary entries, so this reports 1 (the sending socket), not the allowed
            // ports.
            _logger?.LogInformation("Client runtime bridge started with {PortCount} ports", 
                _localSockets.Count);
        }
        catch (Exception ex)
        {
            _state = ClientRuntimeBridgeState.Failed;
            _logger?.LogError(ex, "Failed to start runtime bridge");
            // Rethrown unchanged, unlike the discovery bridge, which wraps socket errors in
            // InvalidOperationException.
            throw;
        }
    }

    /// <summary>
    /// Not started by Start; only tunnel-to-local traffic is relayed.
    /// </summary>
    private async Task ReceiveLocalAsync(int port, UdpClient socket, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var result = await socket.ReceiveAsync(cancellationToken).ConfigureAwait(false);

                // Check if session is ready before forwarding
                if (!SessionReady)
                {
                    // Checked before validation, so these drops are recorded even for packets the
                    // policy would reject.
                    _stats.RecordDropped(ReasonNoActiveSession);
                    _logger?.LogDebug("Dropped runtime packet - session not ready");
                    continue;
                }

                // Check if lease is still active
                if (!LeaseActive)
                {
                    _stats.RecordDropped(ReasonNoActiveSession);
                    _logger?.LogDebug("Dropped runtime packet - lease not active");
                    continue;
                }

                // Validate packet
                var envelope = RuntimeUdpEnvelopeFactory.CreateRuntimeRequest(
                    SessionId,
                    result.RemoteEndPoint,
                    new IPEndPoint(result.RemoteEndPoint.Address, port),
                    result.Buffer);

                // The envelope is built first because the policy validates the whole envelope, not
                // only a port and a length.
                var validation = _policy.ValidatePacket(envelope);

                if (!validation.IsValid)
                {
                    _stats.RecordDropped(validation.ReasonCode);
                    LogValidationFailure(validation, result.RemoteEndPoint);
                    continue;
                }

                // Forward through tunnel
                await _channel.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
                _stats.RecordForwarded(UdpDirection.ClientToGateway, result.Buffer.Length);

                // Debug log
                var count = Interlocked.Increment(ref _packetsToGateway);
                // Logs the first 5 packets and then every 1000th: 1..5, 1000, 2000, and so on.
                if (count <= 5 || count % 1000 == 0)
                {
                    _logger?.LogInformation("Runtime->Gateway #{Count}: {Bytes} bytes from {Endpoint}", 
                        count, result.Buffer.Length, result.RemoteEndPoint);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error receiving local runtime packet on port {Port}", port);
            }
        }
    }

    private async Task ReceiveTunnelAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var envelope = await _channel.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                
                // Null marks the end of the channel, for example after cancellation; the loop ends
                // quietly.
                if (envelope == null)
                {
                    _logger?.LogDebug("Runtime channel returned null, stopping receive loop");
                    break;
                }

                // Verify session ID
                if (envelope.SessionId != SessionId)
                {
                    // Packets for another session are dropped without a stats entry.
                    _logger?.LogWarning("Received runtime packet for wrong session: {SessionId} (expected {ExpectedSessionId})",
                        envelope.SessionId, SessionId);
                    continue;
                }

                // Validate response
                var validation = _policy.ValidatePacket(envelope);

                if (!validation.IsValid)
                {
                    _stats.RecordDropped(validation.ReasonCode);
                    _logger?.LogDebug("Validation failed for runtime response: {Detail}", validation.Detail);
                    continue;
                }

                // Route to correct local socket based on destination port
                if (!_localSockets.TryGetValue(envelope.DestinationPort, out var localSocket))
                {
                    // Use any available socket
                    localSocket = _localSockets.Values.FirstOrDefault();
                    // Only happens after StopAsync has cleared the dictionary.
                    if (localSocket == null)
                    {
                        _stats.RecordDropped(ReasonUnsupportedPort);
                        _logger?.LogWarning("No local sockets available for runtime");
                        continue;
                    }
                }

                // Forward to local FlexLib
                var destination = new IPEndPoint(envelope.DestinationAddress, envelope.DestinationPort);
                // Payload goes to the address and port named in the envelope; with only key 0
                // present, the sending socket is always used.
                await localSocket.SendAsync(envelope.Payload, destination, cancellationToken).ConfigureAwait(false);
                _stats.RecordForwarded(UdpDirection.GatewayToClient, envelope.Payload.Length);

                // Debug log
                var count = Interlocked.Increment(ref _packetsFromGateway);
                if (count <= 5 || count % 1000 == 0)
                {
                    _logger?.LogInformation("Runtime<-Gateway #{Count}: {Bytes} bytes to {Endpoint}", 
                        count, envelope.Payload.Length, destination);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error processing tunnel runtime response");
            }
        }
    }

    private void LogValidationFailure(RuntimeValidationResult result, IPEndPoint source)
    {
        if (result.IsTxBlocked)
        {
            _logger?.LogWarning("TX packet blocked from {Endpoint}: {Detail}", source, result.Detail);
        }
        else
        {
            _logger?.LogDebug("Runtime packet validation failed from {Endpoint}: {Detail}", 
                source, result.Detail);
        }
    }

    /// <summary>
    /// Stop the runtime bridge.
    /// </summary>
    public async Task StopAsync()
    {
        // Nothing was started in Stopped, so there is nothing to cancel or dispose.
        if (_state == ClientRuntimeBridgeState.Stopped)
        {
            return;
        }

        _state = ClientRuntimeBridgeState.Stopping;
        _logger?.LogInformation("Stopping client runtime bridge");

        // Cancel first so the receive loops stop before their sockets are disposed.
        await _cts.CancelAsync();

        foreach (var task in _receiveTasks)
        {
            try { await task.ConfigureAwait(false); } 
            catch (OperationCanceledException) { }
        }

        foreach (var socket in _localSockets.Values)
        {
            socket.Dispose();
        }
        // Cleared so a late tunnel packet finds no socket and is dropped, not sent on a disposed
        // one.
        _localSockets.Clear();
        _receiveTasks.Clear();

        _state = ClientRuntimeBridgeState.Stopped;
        _logger?.LogInformation("Client runtime bridge stopped");
    }

    public async ValueTask DisposeAsync()
    {
        // Makes repeated DisposeAsync calls harmless; the token source is disposed after StopAsync
        // no longer needs it.
        if (_disposed) return;
        _disposed = true;

        await StopAsync();
        _cts.Dispose();
    }
}

/// <summary>Client-side Meter bridge lifecycle state.</summary>
public enum ClientMeterBridgeState
{
    /// <summary>Bridge is stopped.</summary>
    Stopped = 0,
    /// <summary>Bridge is starting up.</summary>
    Starting = 1,
    /// <summary>Bridge is running and integrated.</summary>
    Running = 2,
    /// <summary>Bridge is stopping.</summary>
    Stopping = 3,
    /// <summary>Bridge encountered a failure.</summary>
    Failed = 4
}

/// <summary>Client-side Runtime bridge lifecycle state.</summary>
public enum ClientRuntimeBridgeState
{
    /// <summary>Bridge is stopped.</summary>
    Stopped = 0,
    /// <summary>Bridge is starting up.</summary>
    Starting = 1,
    /// <summary>Bridge is running and integrated.</summary>
    Running = 2,
    /// <summary>Bridge is stopping.</summary>
    Stopping = 3,
    /// <summary>Bridge encountered a failure.</summary>
    Failed = 4
}
