using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using ConnectivityPlane.Contracts;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// Client-side meter bridge for the SmartSDR compatibility plane.
///
/// This class handles the local forwarding of Meter UDP packets between:
/// - The connectivity plane tunnel (via IMeterChannel), and
/// - The local radio connection (simulated via point-to-point UDP)
/// </summary>
public sealed class ClientMeterBridge : IAsyncDisposable
{
    private readonly IMeterChannel _channel;
    private readonly FlexMeterConfig _config;
    private readonly FlexMeterPortPolicy _policy;
    private readonly IRxMediaBillingHook _billingHook;
    private readonly ILogger<ClientMeterBridge>? _logger;
    private CancellationTokenSource _cts = new();
    private readonly List<Task> _receiveTasks = new();
    private readonly RxStreamStats _stats = new(expectedInterPacketMs: 20);
    private UdpClient? _sendSocket;

    // Forward addresses as an immutable set for lock-free concurrent access.
    // Updated atomically via Update() when the set changes.
    private ImmutableHashSet<IPAddress> _forwardAddresses = ImmutableHashSet<IPAddress>.Empty;

    // Cache IPEndPoint objects to avoid per-packet allocation
    private readonly ConcurrentDictionary<IPAddress, IPEndPoint> _endpointCache = new();

    private ClientMeterBridgeState _state;
    private bool _disposed;
    private DateTimeOffset _streamStartTime;
    private RxStreamQualityLevel _lastQualityLevel = RxStreamQualityLevel.Good;

    // Telemetry tracking
    private long _packetsReceived;
    /// <summary>
    /// Counts policy rejections only. Meters have no rate cap, so every valid packet is forwarded.
    /// </summary>
    private long _packetsDropped;

    /// <summary>
    /// Gets the current bridge state.
    /// </summary>
    public ClientMeterBridgeState State => _state;

    /// <summary>
    /// Gets the live stream stats.
    /// </summary>
    public RxStreamStats Stats => _stats;

    /// <summary>
    /// Gets the session ID.
    /// </summary>
    public Guid SessionId { get; }

    /// <summary>
    /// Gets the lease ID.
    /// </summary>
    public Guid LeaseId { get; }

    /// <summary>
    /// Gets or sets whether the smart session is ready.
    /// </summary>
    public bool SessionReady { get; set; }

    /// <summary>
    /// Gets or sets whether the lease is active.
    /// </summary>
    public bool LeaseActive { get; set; } = true;

    /// <summary>
    /// Gets or sets whether the meter runtime channel is active.
    /// </summary>
    public bool RuntimeChannelActive { get; set; }

    /// <summary>
    /// Adds a destination address for local forwarding (e.g, to SmartSDR).
    /// Lock-free: concurrent callers are safe via CAS loop.
    /// Additional addresses accumulate.
    /// </summary>
    public void AddForwardAddress(IPAddress address)
    {
        // ImmutableInterlocked.Update retries the lambda until its result is swapped in without
        // interference. Adding an address that is already present leaves the set unchanged.
        ImmutableInterlocked.Update(ref _forwardAddresses, set => set.Add(address));
        _logger?.LogInformation("Meter added forward address: {Address} (total: {Count})", address, _forwardAddresses.Count);
    }

    /// <summary>
    /// Removes a destination address from local forwarding.
    /// Lock-free: concurrent callers are safe via CAS loop.
    /// </summary>
    public void RemoveForwardAddress(IPAddress address)
    {
        ImmutableInterlocked.Update(ref _forwardAddresses, set => set.Remove(address));
        _logger?.LogInformation("Meter removed forward address: {Address} (remaining: {Count})", address, _forwardAddresses.Count);
    }

    /// <summary>
    /// Sets the destination address — replaces all forward addresses with a single one.
    /// Used for initial setup only; prefer AddForwardAddress for incremental additions.
    /// Lock-free: atomic reference swap.
    /// </summary>
    public void SetForwardAddress(IPAddress address)
    {
        // This plain assignment replaces the set outright, so a concurrent Add or Remove that
        // swaps in after it can bring old addresses back.
        _forwardAddresses = ImmutableHashSet<IPAddress>.Empty.Add(address);
        // The cache is a ConcurrentDictionary, so this Clear may run while the receive loop looks up
        // or adds an endpoint on another thread.
        _endpointCache.Clear();
        _logger?.LogInformation("Meter set single forward address: {Address}", address);
    }

    /// <summary>
    /// Initializes a new instance of <see cref="ClientMeterBridge"/>.
    /// </summary>
    public ClientMeterBridge(
        Guid sessionId,
        Guid leaseId,
        IMeterChannel channel,
        FlexMeterConfig? config = null,
        IRxMediaBillingHook? billingHook = null,
        ILogger<ClientMeterBridge>? logger = null)
    {
        SessionId = sessionId;
        LeaseId = leaseId;
        _channel = channel;
        _config = config ?? FlexMeterConfig.Default;
        _policy = new FlexMeterPortPolicy(_config);
        _billingHook = billingHook ?? NullRxMediaBillingHook.Instance;
        _logger = logger;
    }

    /// <summary>
    /// Starts the meter bridge.
    /// </summary>
    public void Start()
    {
        if (_state != ClientMeterBridgeState.Stopped)
            throw new InvalidOperationException($"Cannot start in state {_state}");

        // The caller must set RuntimeChannelActive before Start. SessionReady and LeaseActive are
        // not checked here.
        if (!RuntimeChannelActive)
            throw new InvalidOperationException("Cannot start meter bridge before runtime channel is active");

        _state = ClientMeterBridgeState.Starting;
        _logger?.LogInformation("Starting client meter bridge for session {SessionId}", SessionId);

        try
        {
            // StopAsync cancelled the token, so a restart needs a new one.
            if (_cts.IsCancellationRequested && !_disposed)
            {
                _cts.Dispose();
                _cts = new CancellationTokenSource();
            }

            _sendSocket = RxSendSocket.Create();
            _receiveTasks.Add(ReceiveTunnelAsync(_cts.Token));

            _state = ClientMeterBridgeState.Running;
            _streamStartTime = DateTimeOffset.UtcNow;

            // Emit stream started event
            _ = EmitBillingEventAsync(RxMediaEventType.Started);

            _logger?.LogInformation("Client meter bridge started");
        }
        catch (Exception ex)
        {
            _state = ClientMeterBridgeState.Failed;
            _logger?.LogError(ex, "Failed to start meter bridge");
            throw;
        }
    }

    /// <summary>
    /// Task loop for receiving Meter from the connectivity plane tunnel.
    /// </summary>
    private async Task ReceiveTunnelAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var envelope = await _channel.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                // A null envelope means the channel has no more data. The loop then ends for good.
                if (envelope is null)
                    break;

                // Packets for another session are skipped without being counted as dropped.
                if (envelope.SessionId != SessionId)
                {
                    _logger?.LogWarning("Received meter data for wrong session: {SessionId}", envelope.SessionId);
                    continue;
                }

                // Validate packet
                var validation = _policy.ValidatePacket(envelope);
                if (!validation.IsValid)
                {
                    _stats.RecordDropped(validation.ReasonCode);
                    var dropped = Interlocked.Increment(ref _packetsDropped);
                    // This logs the first five failures, then every hundredth. Warnings are
                    // limited this way so that a steady stream of bad packets cannot flood the
                    // log.
                    if (dropped <= 5 || dropped % 100 == 0)
                    {
                        _logger?.LogWarning(
                            "Meter packet validation failed (#{Count}): {Detail} - Port: {Port}, Size: {Size} bytes",
                            dropped, validation.Detail, envelope.DestinationPort, envelope.Payload.Length);
                    }
                    continue;
                }

                // Record reception
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _stats.RecordReceived(envelope.Payload.Length, now);
                Interlocked.Increment(ref _packetsReceived);

                // Forward to all configured local destinations (e.g. 127.0.0.1 and/or ::1 for SmartSDR dual-stack listeners)
                if (_sendSocket is null)
                {
                    _logger?.LogWarning("No send socket available for meter data");
                    continue;
                }

                var destinations = _forwardAddresses; // snapshot for this packet
                // Send to all configured destinations
                foreach (var address in destinations)
                {
                    // Each address has one cached endpoint. A new destination port replaces it and
                    // allocates a new endpoint.
                    if (!_endpointCache.TryGetValue(address, out var endpoint) || endpoint.Port != envelope.DestinationPort)
                    {
                        endpoint = new IPEndPoint(address, envelope.DestinationPort);
                        _endpointCache[address] = endpoint;
                    }
                    // A socket error is caught by the loop's general catch, which skips the
                    // remaining addresses for this packet.
                    _sendSocket.Send(envelope.Payload, envelope.Payload.Length, endpoint);
                }
                // If no forward addresses configured, default to packet's IP
                if (destinations.IsEmpty)
                {
                    var fallback = new IPEndPoint(envelope.DestinationAddress, envelope.DestinationPort);
                    _sendSocket.Send(envelope.Payload, envelope.Payload.Length, fallback);
                }

                // Log every 10000 packets at debug level
                var totalReceived = Interlocked.Read(ref _packetsReceived);
                // This counts packets that reached forwarding. A packet whose send threw never
                // gets here.
                if (totalReceived % 10000 == 0)
                {
                    _logger?.LogDebug("Meter: {Count} packets forwarded", totalReceived);
                }

                // Check quality and emit events if needed
                await CheckQualityAsync();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error receiving meter data from tunnel");
            }
        }
    }

    /// <summary>
    /// Checks quality and emits events if quality degrades.
    /// </summary>
    private async Task CheckQualityAsync()
    {
        var snapshot = _stats.GetSnapshot();
        var newLevel = RxStreamQualitySnapshot.DetermineLevel(
            snapshot.PacketLossPercent,
            snapshot.JitterMs,
            _config.QualityThresholds);

        // An event is emitted only when the level changes. Recovering to Good reports nothing.
        if (newLevel != _lastQualityLevel)
        {
            _lastQualityLevel = newLevel;

            if (newLevel == RxStreamQualityLevel.Degraded || newLevel == RxStreamQualityLevel.Unusable)
            {
                await EmitBillingEventAsync(RxMediaEventType.Degraded);
            }
        }
    }

    /// <summary>
    /// Emits a billing event.
    /// </summary>
    private async Task EmitBillingEventAsync(RxMediaEventType eventType)
    {
        var rxEvent = new RxMediaEvent
        {
            SessionId = SessionId,
            LeaseId = LeaseId,
            EventType = eventType,
            MediaType = "Meter",
            Timestamp = DateTimeOffset.UtcNow,
            Stats = _stats.GetSnapshot(),
            Quality = new RxStreamQualitySnapshot
            {
                Level = _lastQualityLevel,
                PacketLossPercent = _stats.GetPacketLossPercent(),
                JitterMs = _stats.JitterMs,
                Timestamp = DateTimeOffset.UtcNow
            }
        };

        await _billingHook.OnRxMediaEventAsync(rxEvent);
    }

    /// <summary>
    /// Gets the current quality snapshot.
    /// </summary>
    public RxStreamQualitySnapshot GetQualitySnapshot()
    {
        var snapshot = _stats.GetSnapshot();
        return new RxStreamQualitySnapshot
        {
            Level = _lastQualityLevel,
            PacketLossPercent = snapshot.PacketLossPercent,
            JitterMs = snapshot.JitterMs,
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Stops the meter bridge.
    /// </summary>
    public async Task StopAsync()
    {
        // Returns early only for Stopped. A Failed bridge still reports
        // Stopped.
        if (_state == ClientMeterBridgeState.Stopped)
            return;

        _state = ClientMeterBridgeState.Stopping;
        _logger?.LogInformation("Stopping client meter bridge");

        // Emit stream stopped event; a failing billing hook must not keep the loop and socket alive.
        try
        {
            await EmitBillingEventAsync(RxMediaEventType.Stopped);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Meter billing event {EventType} failed", RxMediaEventType.Stopped);
        }

        await _cts.CancelAsync();

        foreach (var task in _receiveTasks)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // The socket is disposed only after the loop has finished, so no send can run on a
        // disposed socket.
        _sendSocket?.Dispose();
        _sendSocket = null;
        _receiveTasks.Clear();

        _state = ClientMeterBridgeState.Stopped;
        _logger?.LogInformation("Client meter bridge stopped");
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        // The flag is set before the await, so a second DisposeAsync returns at once even if
        // StopAsync throws.
        _disposed = true;
        await StopAsync();
        _cts.Dispose();
    }
}
