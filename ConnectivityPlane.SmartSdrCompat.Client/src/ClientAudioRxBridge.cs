#nullable disable
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using ConnectivityPlane.Contracts;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// Client-side bridge that receives audio RX datagrams from the tunnel and
/// forwards them, paced per stream, to local FlexLib receivers.
/// </summary>
public sealed class ClientAudioRxBridge : IAsyncDisposable
{
    private readonly IAudioRxChannel _channel;
    private readonly FlexAudioRxConfig _config;
    private readonly FlexAudioRxPortPolicy _policy;
    private readonly IRxMediaBillingHook _billingHook;
    private readonly ILogger<ClientAudioRxBridge>? _logger;
    
    // ===== STREAM PACER =====
    // Instead of forwarding packets directly, we buffer and pace them so the
    // client receives them as a smooth real-time stream.
    private VitaStreamPacer<UdpDatagramEnvelope> _streamPacer;
    
    // Configuration
    private const int PrefillMs = 500;         // Prefill before starting playback
    /// <summary>
    /// At 10 ms per packet, the 500 ms prefill is 50 packets and the 3000 ms cap is 300 packets per
    /// stream.
    /// </summary>
    private const int PacketIntervalMs = 10;    // Pacing interval (~100 pps)
    private const int MaxBufferMs = 3000;       // Max buffered ms per stream
    
    private ClientAudioRxBridgeState _state = ClientAudioRxBridgeState.Stopped;
    private CancellationTokenSource _cts = new();
    private readonly Dictionary<int, UdpClient> _localSockets = [];
    private readonly List<Task> _receiveTasks = [];
    private readonly RxStreamStats _stats = new(10);
    private bool _disposed;
    private DateTimeOffset _streamStartTime;
    private RxStreamQualityLevel _lastQualityLevel;
    private long _packetsForwarded;
    
    // Per-stream arrival diagnostics (arrival jitter, seq gaps, payload sizes)
    // Keyed by VITA Stream ID so multi-player DAX streams are tracked independently
    private readonly ConcurrentDictionary<uint, AudioArrivalDiagnostics> _arrivalDiagnostics = new();
    
    // Per-session lease state (toggled by session lifecycle)
    public bool LeaseActive { get; set; } = true;

    public ClientAudioRxBridgeState State => _state;

    public RxStreamStats Stats => _stats;
    
    /// <summary>
    /// Forwarding destination addresses for audio RX (FlexLib).
    /// Uses an immutable hash set for lock-free concurrent reads on the pacer
    /// thread. Add/Remove swap the reference atomically; Set replaces it.
    /// </summary>
    private ImmutableHashSet<IPAddress> _forwardAddresses = ImmutableHashSet<IPAddress>.Empty;
    
    /// <summary>Add a forwarding destination (additive, no overwrite).</summary>
    public void AddForwardAddress(IPAddress address)
    {
        // Update retries the swap when another thread changed the set meanwhile. Adding an address
        // that is already present leaves the set unchanged.
        ImmutableInterlocked.Update(ref _forwardAddresses, set => set.Add(address));
        _logger?.LogInformation("Audio RX added forward address: {Address} (total: {Count})", address, _forwardAddresses.Count);
    }
    
    /// <summary>Remove a forwarding destination.</summary>
    public void RemoveForwardAddress(IPAddress address)
    {
        // Removing an address that is not present leaves the set unchanged. Its cached endpoint
        // stays in _endpointCache.
        ImmutableInterlocked.Update(ref _forwardAddresses, set => set.Remove(address));
        _logger?.LogInformation("Audio RX removed forward address: {Address} (remaining: {Count})", address, _forwardAddresses.Count);
    }
    
    /// <summary>Replace all forwarding destinations with a single address (legacy compat).</summary>
    public void SetForwardAddress(IPAddress address)
    {
        // Replace the whole set atomically — no concurrent reader observes a partial state.
        _forwardAddresses = ImmutableHashSet.Create(address);
        // Clear cached endpoint objects as well
        _endpointCache.Clear();
        _logger?.LogInformation("Audio RX set single forward address: {Address}", address);
    }
    
    /// <summary>
    /// Session identifier for audio RX routing.
    /// </summary>
    public Guid SessionId { get; }
    
    /// <summary>
    /// Lease identifier for audio RX authorization.
    /// </summary>
    public Guid LeaseId { get; }
    
    /// <summary>
    /// Whether the session is ready for I/Q transport.
    /// </summary>
    public bool SessionReady { get; set; }

    /// <summary>
    /// Whether the runtime audio RX authorization channel is currently active.
    /// </summary>
    public bool RuntimeChannelActive { get; set; }
    
    /// <summary>Cache of per-destination endpoints to avoid per-packet allocation.</summary>
    private readonly ConcurrentDictionary<IPAddress, IPEndPoint> _endpointCache = new();

    public ClientAudioRxBridge(
        Guid sessionId,
        Guid leaseId,
        IAudioRxChannel channel,
        FlexAudioRxConfig config = null,
        IRxMediaBillingHook billingHook = null,
        ILogger<ClientAudioRxBridge> logger = null)
    {
        SessionId = sessionId;
        LeaseId = leaseId;
        _channel = channel;
        _config = config ?? FlexAudioRxConfig.Default;
        _policy = new FlexAudioRxPortPolicy(_config);
        _billingHook = billingHook ?? NullRxMediaBillingHook.Instance;
        _logger = logger;
        
        // Create stream pacer
        // Buffers packets, outputs fixed-cadence stream per Stream ID
        _streamPacer = new VitaStreamPacer<UdpDatagramEnvelope>(
            prefillMs: PrefillMs,
            packetIntervalMs: PacketIntervalMs,
            maxBufferMs: MaxBufferMs,
            streamIdExtractor: ExtractVitaStreamId,
            statsCallback: OnPacerStats,
            0,
            concealOnUnderrun: true);
        
        _logger?.LogInformation("Audio RX stream pacer created: prefill={PrefillMs}ms ({PrefillPkt}pkt), interval={IntervalMs}ms, maxBuffer={MaxMs}ms ({MaxPkt}pkt) - fixed-cadence, concealment on underrun", 
            PrefillMs, PrefillMs / PacketIntervalMs, PacketIntervalMs, MaxBufferMs, MaxBufferMs / PacketIntervalMs);
    }
    
    /// <summary>
    /// Extract VITA 49 Stream ID from audio RX packet payload (offset 4 in VRT header).
    /// Critical: pacer must buffer per Stream ID to prevent interleaving.
    /// </summary>
    private static uint ExtractVitaStreamId(UdpDatagramEnvelope envelope)
    {
        // Payloads shorter than 8 bytes cannot hold the stream ID at bytes 4..7, so they all fall
        // into stream 0. Otherwise the ID is read big-endian, so bytes 00 00 12 34 give 0x1234.
        if (envelope.Payload.Length < 8) return 0;
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(
            envelope.Payload.AsSpan(4, 4));
    }
    
    /// <summary>
    /// Callback for pacer statistics logging.
    /// </summary>
    private void OnPacerStats(VitaPacerStats stats)
    {
        foreach (var stream in stats.StreamStats)
        {
            // Retrieve this tick's arrival stats for the stream
            AudioArrivalStats? arrivalStats = null;
            if (_arrivalDiagnostics.TryGetValue(stream.StreamId, out var diagnostics))
            {
                // The stats are read and reset together, so each pacer report covers only arrivals
                // since the previous report.
                arrivalStats = diagnostics.GetAndResetStats();
            }
            
            // Streams with no diagnostics entry get the shorter line, which shows whether playback
            // has started or is still priming.
            if (arrivalStats != null)
            {
                _logger?.LogInformation(
                    "Audio RX 0x{StreamId:X}: depth={Min}/{Avg:F1}/{Max}, emitted={Emitted}/s, starved={Starved}/s | arrival: {Pkts}pkt seqGaps={SeqGaps} gap=avg{AvgGap:F0}/p95={P95Gap}/max{MaxGap}ms burst={BurstSize} bytes={MinBytes}/{AvgBytes:F0}/{MaxBytes}",
                    stream.StreamId, stream.MinDepth, stream.AvgDepth, stream.MaxDepth,
                    stream.EmittedPerSec, stream.StarvedTicksPerSec,
                    arrivalStats.PacketsThisSecond, arrivalStats.SeqGapsDetected,
                    arrivalStats.AvgGapMs, arrivalStats.P95GapMs, arrivalStats.MaxGapMs,
                    arrivalStats.MaxBurstSize,
                    arrivalStats.MinPayloadBytes, arrivalStats.AvgPayloadBytes, arrivalStats.MaxPayloadBytes);
            }
            else
            {
                _logger?.LogInformation(
                    "Audio RX 0x{StreamId:X}: depth={Min}/{Avg:F1}/{Max}, emitted={Emitted}/s, starved={Starved}/s, playback={Playback}",
                    stream.StreamId, stream.MinDepth, stream.AvgDepth, stream.MaxDepth,
                    stream.EmittedPerSec, stream.StarvedTicksPerSec, stream.PlaybackStarted ? "ACTIVE" : "PRIMING");
            }
        }
    }

    public void Start()
    {
        // Start is allowed only from Stopped. Starting, Running, Stopping and Failed all throw, so
        // a failed start cannot be retried on this instance.
        if (_state != ClientAudioRxBridgeState.Stopped)
        {
            throw new InvalidOperationException($"Cannot start in state {_state}");
        }

        // The runtime authorization channel must be active first. Otherwise the bridge would
        // forward audio that has not been authorized.
        if (!RuntimeChannelActive)
        {
            throw new InvalidOperationException("Cannot start audio RX before runtime channel is active");
        }

        _state = ClientAudioRxBridgeState.Starting;

        _logger?.LogInformation("Starting client audio RX bridge for session {SessionId}", SessionId);

        // Audio RX does NOT bind to FLEX ports; FlexLib owns those ports.
        // We only SEND forwarded packets.
        // Use a placeholder port key of 0 for the send socket.
        try
        {
            // StopAsync cancelled the token and disposed the pacer, so a restart needs new ones.
            if (_cts.IsCancellationRequested && !_disposed)
            {
                _cts.Dispose();
                _cts = new CancellationTokenSource();
                _streamPacer = new VitaStreamPacer<UdpDatagramEnvelope>(PrefillMs, PacketIntervalMs, MaxBufferMs,
                    ExtractVitaStreamId, OnPacerStats, 0, concealOnUnderrun: true);
            }

            var sendSocket = RxSendSocket.Create();
            // Key 0 holds the unbound send socket. PacerLoopAsync falls back to it when no socket
            // matches a packet's destination port.
            _localSockets[0] = sendSocket;
            
            _logger?.LogInformation(
                "Audio RX bridge using ephemeral port for sending (not binding to {Ports} to avoid FlexLib conflict)",
                _config.AllowedPorts != null ? string.Join(", ", _config.AllowedPorts) : "any");

            // Start tunnel receive task
            _receiveTasks.Add(ReceiveTunnelAsync(_cts.Token));

            // Start stream pacer task - per-StreamID release loop
            _receiveTasks.Add(PacerLoopAsync(_cts.Token));

            _state = ClientAudioRxBridgeState.Running;
            _streamStartTime = DateTimeOffset.UtcNow;

            // Emit stream started event
            EmitBillingEventAsync(RxMediaEventType.Started);

            _logger?.LogInformation("Client audio RX bridge started with {PortCount} ports", _localSockets.Count);
        }
        catch (Exception ex)
        {
            // The state is left as Failed, and any socket already added stays in _localSockets
            // until StopAsync disposes it.
            _state = ClientAudioRxBridgeState.Failed;
            _logger?.LogError(ex, "Failed to start audio RX bridge");
            throw;
        }
    }

    private async Task ReceiveTunnelAsync(CancellationToken cancellationToken)
    {
        long packetsEnqueued = 0;
        
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var envelope = await _channel.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                // The tick is captured right after receive and before validation, so arrival
                // jitter does not include policy-check time.
                var receiveTick = Environment.TickCount64;
                
                // A null envelope means the channel has ended, and the receive loop exits for
                // good.
                if (envelope == null)
                {
                    break;
                }

                // Datagrams for another session are dropped before validation and are not counted
                // in _stats.
                if (envelope.SessionId != SessionId)
                {
                    _logger?.LogWarning("Received audio for wrong session: {SessionId}", envelope.SessionId);
                    continue;
                }

                // Validate against FLEX port rules
                var validation = _policy.ValidatePacket(envelope);
                if (!validation.IsValid)
                {
                    // Policy rejections are counted by reason code in _stats but never reach the
                    // arrival diagnostics or the pacer.
                    _stats.RecordDropped(validation.ReasonCode);
                    _logger?.LogDebug("Audio RX packet validation failed: {Detail}", validation.Detail);
                    continue;
                }

                // Extract VITA Stream ID and sequence for diagnostics
                var streamId = ExtractVitaStreamId(envelope);
                var vitaSeq = ExtractVitaSequence(envelope);
                
                // Record per-stream arrival diagnostics (arrival jitter, seq gaps)
                _arrivalDiagnostics
                    .GetOrAdd(streamId, id => new AudioArrivalDiagnostics(id, _logger))
                    .RecordArrival(receiveTick, vitaSeq, envelope.Payload.Length);

                // Record stats
                var receivedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Only packets that pass the session and port checks count toward received stats,
                // so loss and jitter reflect accepted traffic.
                _stats.RecordReceived(envelope.Payload.Length, receivedAt);

                // ===== STREAM PACER ENQUEUE =====
                // Instead of direct forwarding, enqueue into VitaStreamPacer
                // for fixed-cadence per-Stream-ID output with concealment on underrun
                if (_streamPacer.TryEnqueue(envelope))
                {
                    packetsEnqueued++;
                    if (packetsEnqueued <= 5)
                    {
                        _logger?.LogDebug("Audio RX #{Count}: enqueued {Bytes} bytes, StreamID=0x{StreamId:X}, seq={Seq}, depth: {Depth}",
                            packetsEnqueued, envelope.Payload.Length, streamId, vitaSeq, _streamPacer.TotalBufferDepth);
                    }
                }
                else
                {
                    // This happens when the pacer refuses the packet, for example once a stream
                    // reaches its MaxBufferMs (300-packet) cap. The packet is lost and not
                    // recorded as dropped in _stats.
                    _logger?.LogWarning("Stream pacer full - packet dropped (depth: {Depth})", _streamPacer.TotalBufferDepth);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Other errors are logged and receiving continues. Only cancellation or a null
                // envelope ends the loop.
                _logger?.LogError(ex, "Error receiving audio RX from tunnel");
            }
        }
    }
    
    /// <summary>
    /// Extract VITA-49 sequence from packet payload (offset byte 1, bits 0-3: the packet count,
    /// header bits 19-16).
    /// </summary>
    private static int ExtractVitaSequence(UdpDatagramEnvelope envelope)
    {
        // Returns -1 when the payload is too short to reach byte 1's header word. Diagnostics then
        // get a sequence value that is outside the real 0..15 range.
        if (envelope.Payload.Length < 4) return -1;
        // The low nibble of byte 1 is the 4-bit packet count; the high nibble holds TSI/TSF.
        return envelope.Payload[1] & 0x0F;
    }

    /// <summary>
    /// Runs the ~100 pps pacer loop. A null dequeue ends the loop. Per-packet errors are logged and
    /// the loop keeps going, so one bad send does not stop playback.
    /// </summary>
    private async Task PacerLoopAsync(CancellationToken cancellationToken)
    {
        _logger?.LogInformation("Audio RX adaptive pacer started: prefill={PrefillMs}ms, baseInterval={IntervalMs}ms, maxBuffer={MaxMs}ms", 
            PrefillMs, PacketIntervalMs, MaxBufferMs);

        // Remembers the last socket used, so packets whose destination port has no socket of its
        // own skip the LINQ scan over _localSockets.
        UdpClient? cachedSocket = null;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Dequeue next paced packet from the stream pacer
                var envelope = await _streamPacer.DequeueAsync(cancellationToken).ConfigureAwait(false);
                if (envelope == null)
                    break;

                // Determine local source socket for forwarding, keyed by destination port
                if (!_localSockets.TryGetValue(envelope.DestinationPort, out var localSocket))
                {
                    // Port not locally bound - use first available
                    localSocket = cachedSocket ?? _localSockets.Values.FirstOrDefault();
                    if (localSocket is null)
                    {
                        _logger?.LogWarning("No local sockets available for audio RX");
                        continue;
                    }
                }

                // Cache the socket reference — avoids a dictionary lookup + LINQ scan per packet.
                cachedSocket = localSocket;
                
                // Forward to all registered destinations.
                // Immutable snapshot: no lock required, no per-packet allocation.
                var destinations = _forwardAddresses;
                // The reference was read once above, so a concurrent Add, Remove or Set takes
                // effect from the next packet, not partway through this loop.
                foreach (var address in destinations)
                {
                    // Look up cached endpoint or create it.
                    if (!_endpointCache.TryGetValue(address, out var endpoint) ||
                        endpoint.Port != envelope.DestinationPort)
                    {
                        // The cache is keyed only by address. A packet for another port rebuilds
                        // and overwrites the entry, so alternating ports allocate again on each
                        // switch.
                        endpoint = new IPEndPoint(address, envelope.DestinationPort);
                        _endpointCache[address] = endpoint;
                    }
                    
                    localSocket.Send(envelope.Payload, envelope.Payload.Length, endpoint);
                }
                
                // If forward list is empty (not yet configured), fall back to original datagram destination
                if (destinations.IsEmpty)
                {
                    // An empty forward set sends to the datagram's own destination, so audio still
                    // flows before any address is registered.
                    var fallback = new IPEndPoint(envelope.DestinationAddress, envelope.DestinationPort);
                    localSocket.Send(envelope.Payload, envelope.Payload.Length, fallback);
                }
                
                var count = Interlocked.Increment(ref _packetsForwarded);
                // Logs the first 5 packets and then every 1000th, for example #1000 and #2000, so
                // the log stays bounded at ~100 pps.
                if (count <= 5 || count % 1000 == 0)
                {
                    _logger?.LogInformation("Audio RX #{Count}: forwarded to {Targets} target(s) (buffer: {Depth}, streams: {Streams})", 
                        count, destinations.Count, _streamPacer.TotalBufferDepth, _streamPacer.ActiveStreamCount);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in audio RX forward loop");
            }
        }

        _logger?.LogInformation("Audio RX pacer stopped. Total forwarded: {Count}", _packetsForwarded);
    }

    private async Task CheckQualityAsync()
    {
        var snapshot = _stats.GetSnapshot();
        var level = RxStreamQualitySnapshot.DetermineLevel(snapshot.PacketLossPercent, snapshot.JitterMs, _config.QualityThresholds);

        // The level is updated on every change, but billing is told only on a move into Degraded
        // or Unusable. A recovery to a better level is recorded silently.
        if (level != _lastQualityLevel)
        {
            _lastQualityLevel = level;
            
            if (level is RxStreamQualityLevel.Degraded or RxStreamQualityLevel.Unusable)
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
            MediaType = "AudioRx",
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

    public async Task StopAsync()
    {
        if (_state == ClientAudioRxBridgeState.Stopped)
        {
            return;
        }

        // Setting Stopping first keeps a second StopAsync call from returning early as if the
        // bridge were already stopped, although it does not block that call.
        _state = ClientAudioRxBridgeState.Stopping;

        _logger?.LogInformation("Stopping client audio RX bridge");

        // Emit stream ended event; a failing billing hook must not keep the loops and sockets alive.
        try
        {
            await EmitBillingEventAsync(RxMediaEventType.Stopped);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Audio RX billing event {EventType} failed", RxMediaEventType.Stopped);
        }

        // Cancelling before disposing the pacer lets both loops see the token and exit through
        // OperationCanceledException or a null dequeue.
        await _cts.CancelAsync();
        
        // Stop the stream pacer (closes all per-StreamID buffers)
        await _streamPacer.DisposeAsync();

        // The loops are awaited before the sockets are disposed, so the pacer loop never sends on
        // a disposed UdpClient.
        foreach (var task in _receiveTasks)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected on cancellation
            }
        }

        // Sockets are released only after both loops have finished. Clearing the collections lets
        // a later Start begin from empty state.
        foreach (var socket in _localSockets.Values)
        {
            socket.Dispose();
        }
        _localSockets.Clear();
        _receiveTasks.Clear();

        _state = ClientAudioRxBridgeState.Stopped;

        _logger?.LogInformation("Client audio RX bridge stopped");
    }

    public async ValueTask DisposeAsync()
    {
        // This guard makes repeat calls no-ops. _cts is disposed only after StopAsync has
        // cancelled it and awaited the loops.
        if (_disposed) return;
        _disposed = true;
        
        await StopAsync();
        _cts.Dispose();
    }
}
