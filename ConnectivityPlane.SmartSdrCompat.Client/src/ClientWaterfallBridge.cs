using ConnectivityPlane.Contracts;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// Client-side waterfall bridge that receives waterfall frames from tunnel
/// and forwards to local SmartSDR waterfall client ports.
/// State: Stopped → Starting → Running → Stopping → Stopped
///
/// No pacer — SmartSDR handles bursty delivery natively.
/// Direct forwarding preserves original timing (~24fps).
/// </summary>
public sealed class ClientWaterfallBridge : IAsyncDisposable
{
    private CancellationTokenSource _cts = new();
    private readonly Dictionary<int, UdpClient> _localSockets = new();
    private readonly List<Task> _receiveTasks = [];
    private readonly IWaterfallChannel _channel;
    private readonly FlexWaterfallConfig _config;
    private readonly FlexWaterfallPortPolicy _policy;
    private readonly RxStreamStats _stats = new(20);
    private readonly IRxMediaBillingHook _billingHook;
    private readonly ILogger<ClientWaterfallBridge>? _logger;
    private ClientWaterfallBridgeState _state;
    private bool _disposed;
    private DateTimeOffset _streamStartTime;
    private RxStreamQualityLevel _lastQualityLevel;

    // Telemetry
    private long _framesReceived;
    private long _framesDropped;
    private long _lastFpsCheckMs;
    private int _ingressThisSecond;
    private int _egressThisSecond;
    private long _lastArrivalTicks;
    private int _gapEventsThisSecond;
    private long _maxGapMsThisSecond;
    private int _burstSizeThisSecond;
    private int _currentBurstSize;
    private long _totalGapEventsLifetime;
    private long _maxGapMsLifetime;

    /// <summary>Whether broker has confirmed client session is ready.</summary>
    public bool SessionReady { get; set; }

    /// <summary>Whether runtime has activated a tunnel channel. Stream must not start without this.</summary>
    public bool RuntimeChannelActive { get; set; }

    /// <summary>
    /// Whether the broker lease supporting this waterfall stream is still active.
    /// RemoteRx forwarding is suppressed when this is false (e.g. during reconnection).
    /// </summary>
    public bool LeaseActive { get; set; } = true;

    /// <summary>Current egress FPS (frames forwarded per second).</summary>
    public double AchievedFps { get; private set; }

    /// <summary>Current ingress FPS (frames received per second).</summary>
    public double IngressFps { get; private set; }

    /// <summary>Current egress FPS (frames forwarded per second).</summary>
    public double EgressFps { get; private set; }

    /// <summary>Current bridge state.</summary>
    public ClientWaterfallBridgeState State => _state;

    /// <summary>Current stream statistics.</summary>
    public RxStreamStats Stats => _stats;

    /// <summary>Session ID for this bridge.</summary>
    public Guid SessionId { get; }

    /// <summary>Lease ID for billing.</summary>
    public Guid LeaseId { get; }

    // Multi-client support: set of forward addresses (thread-safe immutable set)
    private ImmutableHashSet<IPAddress> _forwardAddresses = ImmutableHashSet<IPAddress>.Empty;

    // Endpoint cache to reduce GC allocations — lookup by address per datagram
    private readonly ConcurrentDictionary<IPAddress, IPEndPoint> _endpointCache = new();

    public ClientWaterfallBridge(
        Guid sessionId,
        Guid leaseId,
        IWaterfallChannel channel,
        FlexWaterfallConfig? config = null,
        IRxMediaBillingHook? billingHook = null,
        ILogger<ClientWaterfallBridge>? logger = null)
    {
        SessionId = sessionId;
        LeaseId = leaseId;
        _channel = channel;
        _config = config ?? FlexWaterfallConfig.Default;
        _policy = new FlexWaterfallPortPolicy(_config);
        _billingHook = billingHook ?? NullRxMediaBillingHook.Instance;
        _logger = logger;
        _logger?.LogInformation(
            "Waterfall RX bridge created: direct forwarding (no pacer) — SmartSDR handles bursty delivery natively");
    }

    /// <summary>
    /// Add a forward address (e.g., when a new SmartSDR client connects).
    /// Safe to call from any thread.
    /// </summary>
    public void AddForwardAddress(IPAddress address)
    {
        ImmutableInterlocked.Update(ref _forwardAddresses, set => set.Add(address));
        _logger?.LogInformation("Waterfall added forward address: {Address} (total: {Count})", address, _forwardAddresses.Count);
    }

    /// <summary>
    /// Remove a forward address (e.g., when a SmartSDR client disconnects).
    /// Safe to call from any thread.
    /// </summary>
    public void RemoveForwardAddress(IPAddress address)
    {
        ImmutableInterlocked.Update(ref _forwardAddresses, set => set.Remove(address));
        _logger?.LogInformation("Waterfall removed forward address: {Address} (remaining: {Count})", address, _forwardAddresses.Count);
    }

    /// <summary>
    /// Set the single forward address atomically (legacy compatibility).
    /// Resets endpoint cache to avoid stale entries.
    /// </summary>
    public void SetForwardAddress(IPAddress address)
    {
        _forwardAddresses = ImmutableHashSet.Create(address);
        // The endpoint cache is cleared here, but not in Add or Remove, so entries for removed
        // addresses stay in the cache.
        _endpointCache.Clear();
        _logger?.LogInformation("Waterfall set single forward address: {Address}", address);
    }

    /// <summary>
    /// Start the client waterfall bridge.
    /// Precondition: RuntimeChannelActive must be true.
    /// No pacer — forwards frames directly at native rate (~24fps).
    /// </summary>
    public void Start()
    {
        // Start works only from Stopped. A failed bridge cannot be restarted and needs a new
        // instance.
        if (_state != ClientWaterfallBridgeState.Stopped)
            throw new InvalidOperationException($"Cannot start in state {_state}");

        if (!RuntimeChannelActive)
            throw new InvalidOperationException("Cannot start waterfall before runtime channel is active");

        _state = ClientWaterfallBridgeState.Starting;
        _logger?.LogInformation("Starting client waterfall bridge for session {SessionId}", SessionId);

        try
        {
            // StopAsync cancelled the token, so a restart needs a new one.
            if (_cts.IsCancellationRequested && !_disposed)
            {
                _cts.Dispose();
                _cts = new CancellationTokenSource();
            }

            // Create a single ephemeral socket for sending (avoid binding to ports that FlexLib owns)
            var sendSocket = RxSendSocket.Create();
            // All frames are sent from this single unbound socket, so the local ports the display
            // clients own stay free.
            _localSockets[0] = sendSocket; // port 0 = single ephemeral socket
            _logger?.LogInformation("Waterfall bridge using ephemeral port for sending (not binding to {Ports} to avoid FlexLib conflict)",
                _config.AllowedPorts != null ? string.Join(", ", _config.AllowedPorts) : "any");

            // Start the datagram reception loop — forward directly, no pacing
            _receiveTasks.Add(ReceiveTunnelAsync(_cts.Token));

            _state = ClientWaterfallBridgeState.Running;
            _streamStartTime = DateTimeOffset.UtcNow;
            _lastFpsCheckMs = Environment.TickCount64;

            // The start event is not awaited, so a failure in the billing hook does not stop
            // Start. Any exception from it is left unobserved.
            _ = EmitBillingEventAsync(RxMediaEventType.Started);

            _logger?.LogInformation("Client waterfall bridge started with {PortCount} ports", _localSockets.Count);
        }
        catch (Exception ex)
        {
            // On failure, any socket already created stays in _localSockets and is disposed by
            // StopAsync.
            _state = ClientWaterfallBridgeState.Failed;
            _logger?.LogError(ex, "Failed to start waterfall bridge");
            throw;
        }
    }

    private async Task ReceiveTunnelAsync(CancellationToken cancellationToken)
    {
        _logger?.LogDebug("Waterfall ReceiveTunnelAsync started, SessionId={SessionId}", SessionId);

        // Target frame spacing in whole milliseconds, with integer division: TargetFps 24 gives 41
        // ms, and 60 gives 16. A TargetFps of zero or below falls back to 16 ms, which also keeps
        // the division from failing.
        var targetIntervalMs = _config.TargetFps > 0 ? 1000 / _config.TargetFps : 16;
        // An arrival counts as a gap only when it is more than three frame intervals after the
        // previous one. At 24 fps that is 123 ms; anything shorter extends the current burst.
        var gapThresholdMs = targetIntervalMs * 3;
        long packetsForwarded = 0;

        // Cache the first available socket to avoid repeated FirstOrDefault calls
        UdpClient? cachedSocket = null;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var envelope = await _channel.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                // The arrival time is read before the null check and before session and validation
                // filtering. Gap and burst telemetry therefore covers every envelope from the
                // channel, including ones dropped below.
                var nowTicks = Environment.TickCount64;
                // A null envelope ends the loop for good; the bridge keeps its Running state and
                // nothing restarts reception.
                if (envelope is null) break;

                // Detect arrival gaps from Flex's API burstiness (observe-only telemetry)
                if (_lastArrivalTicks > 0)
                {
                    var gapMs = nowTicks - _lastArrivalTicks;
                    if (gapMs > gapThresholdMs)
                    {
                        // This is a gap — previous burst ended
                        _gapEventsThisSecond++;
                        _totalGapEventsLifetime++;
                        _maxGapMsThisSecond = Math.Max(_maxGapMsThisSecond, gapMs);
                        _maxGapMsLifetime = Math.Max(_maxGapMsLifetime, gapMs);
                        // The burst that just ended is folded into the per-second maximum before a
                        // new burst starts with this frame as its first.
                        _burstSizeThisSecond = Math.Max(_burstSizeThisSecond, _currentBurstSize);
                        _currentBurstSize = 1;
                    }
                    else
                    {
                        _currentBurstSize++;
                    }
                }
                else
                {
                    _currentBurstSize = 1;
                }
                _lastArrivalTicks = nowTicks;

                // Envelopes for another session are skipped silently. They are not counted as
                // dropped and do not reach the stats.
                if (envelope.SessionId != SessionId)
                    continue;

                var validationResult = _policy.ValidatePacket(envelope);
                if (!validationResult.IsValid)
                {
                    _stats.RecordDropped(validationResult.ReasonCode);
                    Interlocked.Increment(ref _framesDropped);
                    _logger?.LogDebug("Waterfall frame validation failed: {Detail}", validationResult.Detail);
                    continue;
                }

                TickIngress();

                // Record stats
                var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _stats.RecordReceived(envelope.Payload.Length, nowMs);

                Interlocked.Increment(ref _framesReceived);

                // Send to all active forward addresses (supports multiple clients)
                // Cache the first available socket to avoid repeated FirstOrDefault per iteration
                var localSocket = cachedSocket ?? _localSockets.Values.FirstOrDefault();
                if (localSocket is null)
                {
                    _logger?.LogWarning("No local sockets available for waterfall");
                    continue;
                }
                cachedSocket = localSocket;

                // Send to all forward destinations
                // Use a local snapshot of addresses for thread-safe iteration
                var destinations = _forwardAddresses;
                foreach (var address in destinations)
                {
                    // Forward to the configured address on the destination port (with endpoint caching)
                    if (!_endpointCache.TryGetValue(address, out var endpoint) || endpoint.Port != envelope.DestinationPort)
                    {
                        endpoint = new IPEndPoint(address, envelope.DestinationPort);
                        _endpointCache[address] = endpoint;
                    }
                    // Sends are synchronous. A send exception goes to the catch below, skipping
                    // the remaining targets, TickEgress and the quality check for this frame.
                    localSocket.Send(envelope.Payload, envelope.Payload.Length, endpoint);
                }

                // If no forward addresses, forward to original destination as fallback
                if (destinations.IsEmpty)
                {
                    var fallback = new IPEndPoint(envelope.DestinationAddress, envelope.DestinationPort);
                    localSocket.Send(envelope.Payload, envelope.Payload.Length, fallback);
                }

                TickEgress();

                // Log first few forwards and periodically
                if (++packetsForwarded <= 5 || packetsForwarded % 5000 == 0)
                {
                    _logger?.LogInformation(
                        "Waterfall RX #{Count}: forwarded to {Targets} target(s), ingress={Ingress:F0}fps egress={Egress:F0}fps",
                        packetsForwarded, destinations.Count, IngressFps, EgressFps);
                }

                // Check quality periodically
                if (packetsForwarded % 100 == 0)
                    await CheckQualityAsync();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error receiving waterfall from tunnel");
            }
        }
    }

    private void TickIngress()
    {
        UpdateFpsWindowIfNeeded();
        _ingressThisSecond++;
    }

    private void TickEgress()
    {
        UpdateFpsWindowIfNeeded();
        _egressThisSecond++;
    }

    private void UpdateFpsWindowIfNeeded()
    {
        var now = Environment.TickCount64;
        // The window closes only when a frame is ticked. With no traffic, IngressFps and EgressFps
        // keep their last values rather than dropping to zero.
        if (now - _lastFpsCheckMs >= 1000)
        {
            IngressFps = _ingressThisSecond;
            EgressFps = _egressThisSecond;
            AchievedFps = EgressFps;
            _burstSizeThisSecond = Math.Max(_burstSizeThisSecond, _currentBurstSize);
            // The summary is logged only in seconds that had a gap or a per-second maximum gap
            // above 50 ms.
            if (_gapEventsThisSecond > 0 || _maxGapMsThisSecond > 50)
            {
                _logger?.LogInformation(
                    "Waterfall arrival: ingress={Ingress}fps egress={Egress}fps | gaps={GapEvents} maxGap={MaxGapMs}ms burst={BurstSize} | lifetime: gaps={TotalGaps} maxGap={MaxGapLifetime}ms",
                    IngressFps, EgressFps,
                    _gapEventsThisSecond, _maxGapMsThisSecond, _burstSizeThisSecond,
                    _totalGapEventsLifetime, _maxGapMsLifetime);
            }
            _ingressThisSecond = 0;
            _egressThisSecond = 0;
            _gapEventsThisSecond = 0;
            _maxGapMsThisSecond = 0;
            _burstSizeThisSecond = 0;
            // After the window resets, the current burst starts again at 1 so it is counted in the
            // next second.
            _currentBurstSize = 1;
            _lastFpsCheckMs = now;
        }
    }

    /// <summary>
    /// The stored level changes on every transition, but a billing event is sent only on a move
    /// into Degraded or Unusable. A return to a better level is recorded without an event.
    /// </summary>
    private async Task CheckQualityAsync()
    {
        var stats = _stats.GetSnapshot();
        // Quality is judged from loss and jitter only; frame rate does not affect the level.
        var quality = RxStreamQualitySnapshot.DetermineLevel(stats.PacketLossPercent, stats.JitterMs, _config.QualityThresholds);

        // _lastQualityLevel starts at the enum's default value, so the first sample that differs
        // from it counts as a change.
        if (quality != _lastQualityLevel)
        {
            _lastQualityLevel = quality;
            if (quality == RxStreamQualityLevel.Degraded || quality == RxStreamQualityLevel.Unusable)
            {
                await EmitBillingEventAsync(RxMediaEventType.Degraded);
            }
        }
    }

    private async Task EmitBillingEventAsync(RxMediaEventType eventType)
    {
        var rxEvent = new RxMediaEvent
        {
            SessionId = SessionId,
            LeaseId = LeaseId,
            EventType = eventType,
            MediaType = "Waterfall",
            Timestamp = DateTimeOffset.UtcNow,
            Stats = _stats.GetSnapshot(),
            Quality = new RxStreamQualitySnapshot
            {
                Level = _lastQualityLevel,
                PacketLossPercent = _stats.GetPacketLossPercent(),
                JitterMs = _stats.JitterMs,
                AchievedFps = AchievedFps,
                TargetFps = _config.TargetFps,
                Timestamp = DateTimeOffset.UtcNow
            }
        };

        await _billingHook.OnRxMediaEventAsync(rxEvent);
    }

    public RxStreamQualitySnapshot GetQualitySnapshot()
    {
        var stats = _stats.GetSnapshot();
        return new RxStreamQualitySnapshot
        {
            Level = _lastQualityLevel,
            PacketLossPercent = stats.PacketLossPercent,
            JitterMs = stats.JitterMs,
            AchievedFps = AchievedFps,
            TargetFps = _config.TargetFps,
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    public async Task StopAsync()
    {
        // Only Stopped is skipped. Calling this again on a Failed bridge emits another
        // Stopped event.
        if (_state == ClientWaterfallBridgeState.Stopped)
            return;

        _state = ClientWaterfallBridgeState.Stopping;
        _logger?.LogInformation("Stopping client waterfall bridge");

        // The stop event is emitted before cancellation, so its stats snapshot is taken while
        // frames may still be arriving.
        // A failing billing hook must not keep the receive loop and socket alive.
        try
        {
            await EmitBillingEventAsync(RxMediaEventType.Stopped);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Waterfall billing event {EventType} failed", RxMediaEventType.Stopped);
        }

        // Cancellation must come before the sockets are disposed. The receive loop is awaited
        // first so it never sends on a disposed socket.
        await _cts.CancelAsync();

        foreach (var task in _receiveTasks)
        {
            try { await task.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        foreach (var socket in _localSockets.Values)
            socket.Dispose();

        _localSockets.Clear();
        _receiveTasks.Clear();

        _state = ClientWaterfallBridgeState.Stopped;
        _logger?.LogInformation("Client waterfall bridge stopped");
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        // The flag is set before stopping, so a second dispose returns at once even if StopAsync
        // throws.
        _disposed = true;
        await StopAsync();
        _cts.Dispose();
    }
}
