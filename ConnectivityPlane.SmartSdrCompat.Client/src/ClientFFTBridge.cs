using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using ConnectivityPlane.Contracts;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// Client-side FFT bridge for the SmartSDR compatibility plane.
///
/// This class handles the local forwarding of FFT UDP packets between:
/// - The connectivity plane tunnel (via IFFTChannel), and
/// - The local radio connection (simulated via point-to-point UDP)
///
/// Packets are received from the tunnel and emitted to the configured forward addresses.
/// </summary>
public sealed class ClientFFTBridge : IAsyncDisposable
{
    private readonly IFFTChannel _channel;
    private readonly FlexFFTConfig _config;
    private readonly FlexFFTPortPolicy _policy;
    private readonly IRxMediaBillingHook _billingHook;
    private readonly ILogger<ClientFFTBridge>? _logger;
    private CancellationTokenSource _cts = new();
    private readonly List<Task> _receiveTasks = new();
    private readonly RxStreamStats _stats = new(expectedInterPacketMs: 20);
    private UdpClient? _sendSocket;
    private ClientFFTBridgeState _state;
    private bool _disposed;

    // Forward addresses as an immutable set for lock-free concurrent access.
    // Updated atomically via Update() when the set changes.
    private ImmutableHashSet<IPAddress> _forwardAddresses = ImmutableHashSet<IPAddress>.Empty;

    // Cache IPEndPoint objects to avoid per-packet allocation
    private readonly ConcurrentDictionary<IPAddress, IPEndPoint> _endpointCache = new();

    /// <summary>
    /// Gets the current bridge state.
    /// </summary>
    public ClientFFTBridgeState State => _state;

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
    /// Gets or sets whether the FFT runtime channel is active.
    /// </summary>
    public bool RuntimeChannelActive { get; set; }

    /// <summary>
    /// Gets the achieved FFT frames-per-second over the most recent 1-second window.
    /// </summary>
    public double AchievedFps { get; private set; }

    /// <summary>
    /// Gets the ingress frames-per-second over the most recent 1-second window.
    /// </summary>
    public double IngressFps { get; private set; }

    /// <summary>
    /// Gets the egress frames-per-second over the most recent 1-second window.
    /// </summary>
    public double EgressFps { get; private set; }

    /// <summary>
    /// Adds a destination address for local forwarding (e.g, to SmartSDR).
    /// Lock-free: concurrent callers are safe via CAS loop.
    /// Additional addresses accumulate.
    /// </summary>
    public void AddForwardAddress(IPAddress address)
    {
        // ImmutableInterlocked.Update retries the lambda until its result is swapped in without
        // interference, so two concurrent adds both survive. Adding an address already present
        // leaves the set unchanged.
        ImmutableInterlocked.Update(ref _forwardAddresses, set => set.Add(address));
        // Count is read after the swap and may already include a concurrent caller's change, so it
        // is for logging only.
        _logger?.LogInformation("FFT added forward address: {Address} (total: {Count})", address, _forwardAddresses.Count);
    }

    /// <summary>
    /// Removes a destination address from local forwarding.
    /// Lock-free: concurrent callers are safe via CAS loop.
    /// </summary>
    public void RemoveForwardAddress(IPAddress address)
    {
        // Removing an address that is not in the set leaves the set unchanged. Its cached endpoint
        // stays in _endpointCache but is only used while the address is in the set.
        ImmutableInterlocked.Update(ref _forwardAddresses, set => set.Remove(address));
        _logger?.LogInformation("FFT removed forward address: {Address} (remaining: {Count})", address, _forwardAddresses.Count);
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
        _logger?.LogInformation("FFT set single forward address: {Address}", address);
    }

    // Telemetry tracking
    private long _framesReceived;
    /// <summary>
    /// Counts both policy rejections and frames over the FPS cap, so it covers more than validation
    /// failures.
    /// </summary>
    private long _framesDropped;
    /// <summary>
    /// Holds a TickCount64 reading in milliseconds. It is set again in Start so the first window is
    /// measured from the start, not from zero.
    /// </summary>
    private long _lastFpsCheckMs;
    private int _ingressThisSecond;
    private int _egressThisSecond;

    // Stream tracking for billing
    private DateTimeOffset _streamStartTime;
    private RxStreamQualityLevel _lastQualityLevel = RxStreamQualityLevel.Good;

    /// <summary>
    /// Initializes a new instance of <see cref="ClientFFTBridge"/>.
    /// </summary>
    public ClientFFTBridge(
        Guid sessionId,
        Guid leaseId,
        IFFTChannel channel,
        FlexFFTConfig? config = null,
        IRxMediaBillingHook? billingHook = null,
        ILogger<ClientFFTBridge>? logger = null)
    {
        SessionId = sessionId;
        LeaseId = leaseId;
        _channel = channel;
        _config = config ?? FlexFFTConfig.Default;
        _policy = new FlexFFTPortPolicy(_config);
        _billingHook = billingHook ?? NullRxMediaBillingHook.Instance;
        _logger = logger;
    }

    /// <summary>
    /// Starts the FFT bridge.
    /// </summary>
    public void Start()
    {
        // Start accepts only Stopped, the state a new bridge starts in.
        if (_state != ClientFFTBridgeState.Stopped)
            throw new InvalidOperationException($"Cannot start in state {_state}");

        // The caller must set RuntimeChannelActive before Start. SessionReady and LeaseActive are
        // not checked here.
        if (!RuntimeChannelActive)
            throw new InvalidOperationException("Cannot start FFT before runtime channel is active");

        _state = ClientFFTBridgeState.Starting;
        _logger?.LogInformation("Starting client FFT bridge for session {SessionId}", SessionId);

        try
        {
            // StopAsync cancelled the token, so a restart needs a new one.
            if (_cts.IsCancellationRequested && !_disposed)
            {
                _cts.Dispose();
                _cts = new CancellationTokenSource();
            }

            _sendSocket = RxSendSocket.Create();
            // The loop starts here, before the state becomes Running and before the start time and
            // FPS baseline are set. A frame that arrives at once can therefore be counted against
            // a zero baseline.
            _receiveTasks.Add(ReceiveTunnelAsync(_cts.Token));

            _state = ClientFFTBridgeState.Running;
            _streamStartTime = DateTimeOffset.UtcNow;
            _lastFpsCheckMs = Environment.TickCount64;

            // Emit stream started event
            _ = EmitBillingEventAsync(RxMediaEventType.Started);

            _logger?.LogInformation("Client FFT bridge started");
        }
        catch (Exception ex)
        {
            // Failed is terminal, because Start accepts only Stopped and StopAsync does not
            // return early from Failed.
            _state = ClientFFTBridgeState.Failed;
            _logger?.LogError(ex, "Failed to start FFT bridge");
            throw;
        }
    }

    /// <summary>
    /// Task loop for receiving FFT from the connectivity plane tunnel.
    /// </summary>
    private async Task ReceiveTunnelAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var envelope = await _channel.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                // A null envelope means the channel has no more data. The loop then ends for good,
                // and nothing here starts it again.
                if (envelope is null)
                    break;

                // Frames for another session are skipped without being counted as dropped, so they
                // do not affect the loss stats.
                if (envelope.SessionId != SessionId)
                {
                    _logger?.LogWarning("Received FFT for wrong session: {SessionId}", envelope.SessionId);
                    continue;
                }

                // Validate packet
                var validation = _policy.ValidatePacket(envelope);
                if (!validation.IsValid)
                {
                    _stats.RecordDropped(validation.ReasonCode);
                    Interlocked.Increment(ref _framesDropped);
                    _logger?.LogDebug("FFT frame validation failed: {Detail}", validation.Detail);
                    continue;
                }

                // Hard egress cap at the configured target FPS.
                // Count ingress before dropping so the ingress rate reflects
                // the arrival rate rather than the forwarded rate.
                TickIngress();
                // The cap is a fixed one-second window, not a smoothed rate. With TargetFps 30,
                // frames 31 and later in a window are dropped, and forwarding resumes when the
                // window rolls over. A TargetFps of zero or less drops every frame.
                if (_egressThisSecond >= _config.TargetFps)
                {
                    _stats.RecordDropped(RxReasonCode.FftFpsExceeded);
                    Interlocked.Increment(ref _framesDropped);
                    continue;
                }

                // Record reception
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Only frames that are forwarded reach this point, so frames dropped by the cap
                // are recorded as drops and not as receptions.
                _stats.RecordReceived(envelope.Payload.Length, now);
                Interlocked.Increment(ref _framesReceived);

                // Forward to all configured local destinations (e.g. 127.0.0.1 and/or ::1 for SmartSDR dual-stack listeners)
                if (_sendSocket is null)
                {
                    _logger?.LogWarning("No send socket available for FFT");
                    continue;
                }

                var destinations = _forwardAddresses; // snapshot for this frame
                // Send to all configured destinations
                foreach (var address in destinations)
                {
                    // Each address has one cached endpoint. A new destination port replaces it, so
                    // alternating ports allocate a new endpoint each time.
                    if (!_endpointCache.TryGetValue(address, out var endpoint) || endpoint.Port != envelope.DestinationPort)
                    {
                        endpoint = new IPEndPoint(address, envelope.DestinationPort);
                        _endpointCache[address] = endpoint;
                    }
                    // Send is synchronous. A socket error is caught by the loop's general catch,
                    // which skips the remaining addresses and the egress tick for this frame.
                    _sendSocket.Send(envelope.Payload, envelope.Payload.Length, endpoint);
                }

                // If no forward addresses configured, default to packet's IP
                if (destinations.IsEmpty)
                {
                    var fallback = new IPEndPoint(envelope.DestinationAddress, envelope.DestinationPort);
                    _sendSocket.Send(envelope.Payload, envelope.Payload.Length, fallback);
                }

                // Count actual post-drop egress.
                TickEgress();

                // Log the first frame and every 5000 frames at info level
                var framesReceived = Interlocked.Read(ref _framesReceived);
                // This also logs when the counter reaches 5000, 10000 and so on, so it reports at
                // a fixed interval rather than at fixed times.
                if (framesReceived == 1 || framesReceived % 5000 == 0)
                {
                    _logger?.LogInformation(
                        "FFT: ingress={Ingress:F0}fps egress={Egress:F0}fps target={Target} dropped={Dropped} targets={Targets}",
                        IngressFps, EgressFps, _config.TargetFps, Interlocked.Read(ref _framesDropped), destinations.Count);
                }

                // Check quality and emit events if needed
                await CheckQualityAsync();
            }
            catch (OperationCanceledException)
            {
                // The loop stops only on cancellation or a null envelope. Any other exception is
                // logged and the loop continues.
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error receiving FFT from tunnel");
            }
        }
    }

    /// <summary>
    /// Called after successful ingress (before egress cap check).
    /// Tracks receipt even if the packet will be dropped.
    /// </summary>
    private void TickIngress()
    {
        UpdateFpsWindowIfNeeded();
        // The window is rolled before counting, so the first frame after a gap of one second or
        // more starts the new window.
        _ingressThisSecond++;
    }

    /// <summary>
    /// Called after successful egress (forwarding to SmartSDR).
    /// Records the packet as actually forwarded, not just received.
    /// </summary>
    private void TickEgress()
    {
        UpdateFpsWindowIfNeeded();
        _egressThisSecond++;
    }

    /// <summary>
    /// Updates the FPS window if 1 second has elapsed since last check.
    /// Resets the per-second counters for the next window.
    /// </summary>
    private void UpdateFpsWindowIfNeeded()
    {
        var nowMs = Environment.TickCount64;

        // Check if 1 second has elapsed
        if (nowMs - _lastFpsCheckMs < 1000)
            return;

        // The published value is a count over one second or more. After a 1.5-second gap with 30
        // frames, IngressFps reads 30, not 20.
        IngressFps = _ingressThisSecond;
        EgressFps = _egressThisSecond;
        AchievedFps = EgressFps; // show actual forwarded rate
        _ingressThisSecond = 0;
        _egressThisSecond = 0;
        _lastFpsCheckMs = nowMs;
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

        // An event is emitted only when the level changes, so a stream that stays Degraded reports
        // once. Going from Degraded to Unusable reports again, and recovering to Good reports
        // nothing.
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
            MediaType = "FFT",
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
            AchievedFps = AchievedFps,
            TargetFps = _config.TargetFps,
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Stops the FFT bridge.
    /// </summary>
    public async Task StopAsync()
    {
        // Returns early only for Stopped. A Failed bridge goes through the stop path
        // and reports Stopped even though it never reported Started.
        if (_state == ClientFFTBridgeState.Stopped)
            return;

        _state = ClientFFTBridgeState.Stopping;
        _logger?.LogInformation("Stopping client FFT bridge");

        // Emit stream stopped event; a failing billing hook must not keep the loop and socket alive.
        try
        {
            await EmitBillingEventAsync(RxMediaEventType.Stopped);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "FFT billing event {EventType} failed", RxMediaEventType.Stopped);
        }

        await _cts.CancelAsync();

        foreach (var task in _receiveTasks)
        {
            try
            {
                // The loop catches cancellation itself, so this catch only handles a cancellation
                // that escaped the loop.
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

        _state = ClientFFTBridgeState.Stopped;
        _logger?.LogInformation("Client FFT bridge stopped");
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
        // The token source is disposed after StopAsync has used it, so a disposed bridge cannot be
        // started again.
        _cts.Dispose();
    }
}
