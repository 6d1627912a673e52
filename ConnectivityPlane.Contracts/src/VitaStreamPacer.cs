using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Timestamped VITA.49 packet awaiting playout.
/// </summary>
public readonly record struct TimestampedPacket<T>(T Packet, long TimestampMs);

/// <summary>
/// Per-stream smart buffer that absorbs jitter and smooths playout,
/// inspired by ka9q-radio's rtp_to_stereo.c approach:
///
/// - A prefill threshold: don't emit until buffer has at least N packets
/// - A central playout ticker: emit at the stream's nominal packet rate
/// - Per-stream independence: one stream's underrun doesn't stall others
/// - Bounded memory: max buffer depth per stream, with oldest-drop policy
/// </summary>
public sealed class VitaStreamPacer<T> : IAsyncDisposable
    where T : class
{
    private readonly int _prefillMs;
    private readonly int _packetIntervalMs;
    private readonly int _maxPacketsPerStream;
    private readonly int _prefillTimeoutMs;
    private readonly bool _concealOnUnderrun;
    private readonly Func<T, uint> _streamIdExtractor;
    private readonly Action<VitaPacerStats>? _statsCallback;
    private readonly Channel<(T Packet, uint StreamId)> _outputChannel;
    private readonly Task _pacerTask;

    // Per-stream state
    private readonly ConcurrentDictionary<uint, StreamBuffer> _streamBuffers = new();

    // Aggregate counters
    private long _totalEnqueued;
    private long _totalDequeued;
    private long _totalDropped;
    private long _totalStarvedTicks;

    private readonly CancellationTokenSource _cts = new();
    private long _lastStatsLogTicks;

    public VitaStreamPacer(
        int prefillMs,
        int packetIntervalMs,
        int maxBufferMs,
        Func<T, uint> streamIdExtractor,
        Action<VitaPacerStats>? statsCallback = null,
        int prefillTimeoutMs = 0,
        bool concealOnUnderrun = true)
    {
        _prefillMs = prefillMs;
        _packetIntervalMs = packetIntervalMs;
        // Per-stream capacity in packets, floored at 10 so a small maxBufferMs still leaves room
        // to prefill. Example: 200 ms at 10 ms per packet gives 20; 50 ms gives 5, raised to 10. A
        // zero packetIntervalMs throws here.
        _maxPacketsPerStream = Math.Max(10, maxBufferMs / packetIntervalMs);
        _prefillTimeoutMs = prefillTimeoutMs;
        _concealOnUnderrun = concealOnUnderrun;
        _streamIdExtractor = streamIdExtractor;
        _statsCallback = statsCallback;

        // Output channel fed by pacer, consumed by transport
        _outputChannel = Channel.CreateBounded<(T, uint)>(
            new BoundedChannelOptions(_maxPacketsPerStream * 4)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false
            });

        _lastStatsLogTicks = Environment.TickCount64;
        // The ticker starts inside the constructor, so packets enqueued right after construction
        // are already being paced.
        _pacerTask = Task.Run(PacerLoopAsync);
    }

    /// <summary>
    /// Enqueue a decoded VITA-49 packet. Non-blocking — drops on overflow.
    /// </summary>
    public bool TryEnqueue(T packet)
    {
        uint streamId = _streamIdExtractor(packet);
        // The first packet of an unseen stream id creates its buffer. Buffers are never removed,
        // so ActiveStreamCount only grows for the life of the pacer.
        var buffer = _streamBuffers.GetOrAdd(streamId, id => new StreamBuffer(
            id, _prefillMs, _packetIntervalMs, _maxPacketsPerStream, _prefillTimeoutMs));
        if (buffer.TryEnqueue(packet))
        {
            Interlocked.Increment(ref _totalEnqueued);
            return true;
        }
        Interlocked.Increment(ref _totalDropped);
        return false;
    }

    /// <summary>
    /// Dequeue the next packet ready for playout (async, blocks until available).
    /// Packets are emitted at the correct rate by the internal pacer.
    /// </summary>
    public async ValueTask<T?> DequeueAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Returns null on cancellation and after the pacer completes the channel, so callers
            // cannot tell a real packet from shutdown except by the null.
            var item = await _outputChannel.Reader.ReadAsync(cancellationToken);
            Interlocked.Increment(ref _totalDequeued);
            return item.Packet;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (ChannelClosedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Get current buffer depth across all streams.
    /// </summary>
    public int TotalBufferDepth => _streamBuffers.Values.Sum(b => b.Count);

    /// <summary>
    /// Number of active streams.
    /// </summary>
    public int ActiveStreamCount => _streamBuffers.Count;

    /// <summary>
    /// Get per-stream stats for a specific stream.
    /// </summary>
    public StreamBufferStats? GetStreamStats(uint streamId)
    {
        return _streamBuffers.TryGetValue(streamId, out var buf) ? buf.GetStats() : null;
    }

    // ── Pacer loop: the central playout ticker ────────────────────────────

    private async Task PacerLoopAsync()
    {
        var sw = Stopwatch.StartNew();
        long nextTickMs = sw.ElapsedMilliseconds;

        while (!_cts.Token.IsCancellationRequested)
        {
            long nowMs = sw.ElapsedMilliseconds;

            // Periodic stats emission
            long statsNowTicks = Environment.TickCount64;
            // Stats are timed with TickCount64 rather than the ticker's stopwatch, so a roughly
            // one-second cadence holds whatever the packet interval is.
            if (statsNowTicks - _lastStatsLogTicks >= 1000)
            {
                _lastStatsLogTicks = statsNowTicks;
                EmitStats();
            }

            // A zero or negative delay means the tick is due or overdue. The else branch yields
            // instead of delaying so the loop cannot run synchronously without ever giving up the
            // thread.
            int delayMs = (int)(nextTickMs - nowMs);
            if (delayMs > 0)
            {
                try { await Task.Delay(delayMs, _cts.Token); }
                catch (OperationCanceledException) { break; }

                nowMs = sw.ElapsedMilliseconds;
            }
            else
            {
                await Task.Yield();
            }

            // Advance tick — if we're behind by more than 2 intervals, don't accumulate
            // debt — just reset. This prevents burst emission after a GC pause or stall.
            if (nowMs - nextTickMs > _packetIntervalMs * 2)
                nextTickMs = nowMs + _packetIntervalMs;
            else
                nextTickMs += _packetIntervalMs;

            foreach (var (streamId, buffer) in _streamBuffers)
            {
                int depth = buffer.Count;

                // Playback starts once prefill depth is reached. It also starts after the prefill
                // timeout when at least one packet is waiting, so a stream slower than its nominal
                // rate still plays. Once started, it never goes back to prefilling.
                if (!buffer.PlaybackStarted)
                {
                    if (depth >= buffer.PrefillCount)
                    {
                        buffer.StartPlayback();
                    }
                    else if (!buffer.IsPrefillTimedOut || depth <= 0)
                    {
                        continue;
                    }
                    else
                    {
                        buffer.StartPlayback();
                    }
                }

                // Adaptive burst: when buffered depth exceeds target, emit extra packets
                // per tick to drain the excess. One-way catch-up — never drops below target.
                // This allows receive rate to exceed playout rate temporarily during
                // bursty UDP arrival without creating permanent latency.
                int target = buffer.PrefillCount;
                int burst = 1;
                // Example with target 4: a depth of 7 or more emits 2 per tick, 13 or more emits
                // 3, and 21 or more emits 4. Depths at or below 6 emit only one packet per tick.
                if (depth > target + target / 2) burst = 2;
                if (depth > target * 3) burst = 3;
                if (depth > target * 5) burst = 4;

                int emitted = 0;
                for (int i = 0; i < burst; i++)
                {
                    if (!buffer.TryDequeue(out var packet))
                        break;

                    // A packet that the full output refuses is counted as dropped, not as
                    // emitted. It is still stored as LastEmittedPacket.
                    if (_outputChannel.Writer.TryWrite((packet!, streamId)))
                        buffer.RecordEmitted();
                    else
                        Interlocked.Increment(ref _totalDropped);
                    emitted++;
                }

                // No packet available this tick — emit a copy of the last packet
                // to conceal the underrun, once per underrun, so a stream that has
                // stopped is not repeated.
                if (emitted == 0)
                {
                    if (_concealOnUnderrun)
                    {
                        var lastEmitted = buffer.LastEmittedPacket;
                        if (lastEmitted is not null)
                        {
                            _outputChannel.Writer.TryWrite((lastEmitted, streamId));
                            buffer.ForgetLastEmitted();
                        }
                    }
                    buffer.RecordStarvedTick();
                    Interlocked.Increment(ref _totalStarvedTicks);
                }
            }
        }

        // Completing the writer makes waiting DequeueAsync calls return null instead of hanging
        // after disposal.
        _outputChannel.Writer.Complete();
    }

    private void EmitStats()
    {
        if (_statsCallback is null) return;

        var stats = new VitaPacerStats
        {
            Timestamp = DateTimeOffset.UtcNow,
            TotalEnqueued = Interlocked.Read(ref _totalEnqueued),
            TotalDequeued = Interlocked.Read(ref _totalDequeued),
            TotalDropped = Interlocked.Read(ref _totalDropped),
            TotalStarvedTicks = Interlocked.Read(ref _totalStarvedTicks),
            ActiveStreams = _streamBuffers.Count,
            StreamStats = _streamBuffers.Values.Select(b => b.GetStats()).ToList()
        };

        _statsCallback(stats);
    }

    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync();
        // The loop exits on cancellation by breaking, so awaiting it normally completes. The catch
        // covers cancellation that surfaces from another await.
        try { await _pacerTask; }
        catch (OperationCanceledException) { }
        _cts.Dispose();
    }

    // ── Per-stream buffer with prefill gating ─────────────────────────────

    private sealed class StreamBuffer
    {
        private readonly Channel<T> _channel;
        private readonly int _prefillCount;
        private readonly int _maxPackets;
        private readonly int _prefillTimeoutMs;
        private readonly uint _streamId;

        private long _enqueued;
        private long _dequeued;
        private long _dropped;
        private long _clampDrops;  // packets dropped to enforce max-buffer ceiling
        private long _emittedThisSecond;
        private long _starvedTicksThisSecond;
        private long _totalStarvedTicks;

        // Per-second depth sampling
        private int _minDepth = int.MaxValue;
        private int _maxDepth;
        private long _depthSum;
        private long _depthSamples;

        private bool _playbackStarted;
        private T? _lastEmittedPacket;
        private long _firstPacketTicks;

        public StreamBuffer(uint streamId, int prefillMs, int packetIntervalMs, int maxPackets, int prefillTimeoutMs = 0)
        {
            _streamId = streamId;
            // Packets needed before playout, at least 1. Example: 60 ms prefill at 20 ms per
            // packet gives 3.
            _prefillCount = Math.Max(1, prefillMs / packetIntervalMs);
            _maxPackets = maxPackets;
            _prefillTimeoutMs = prefillTimeoutMs;

            // The channel bound matches _maxPackets. The oldest packet is removed in TryEnqueue
            // before writing, so TryWrite fails only when a concurrent writer fills the gap first.
            var options = new BoundedChannelOptions(maxPackets)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false
            };

            _channel = Channel.CreateBounded<T>(options);
        }

        public int Count => _channel.Reader.Count;
        public int PrefillCount => _prefillCount;
        public bool PlaybackStarted => _playbackStarted;
        public T? LastEmittedPacket => _lastEmittedPacket;

        /// <summary>True when prefill timeout has elapsed since first packet arrived.</summary>
        public bool IsPrefillTimedOut =>
            _prefillTimeoutMs > 0 && _firstPacketTicks != 0 &&
            Environment.TickCount64 - _firstPacketTicks >= _prefillTimeoutMs;

        public void StartPlayback()
        {
            _playbackStarted = true;
        }

        public bool TryEnqueue(T packet)
        {
            int currentDepth = Count;

            // Set once on the first enqueue and never reset, so the timeout measures from the
            // stream's first packet and not from the last underrun.
            if (_firstPacketTicks == 0)
                _firstPacketTicks = Environment.TickCount64;
            // Depth is sampled on each enqueue before the write, so min, max and average describe
            // arrival-time depth, not depth at playout.
            _minDepth = Math.Min(_minDepth, currentDepth);
            _maxDepth = Math.Max(_maxDepth, currentDepth);
            _depthSum += currentDepth;
            _depthSamples++;

            // Strict buffer ceiling: drop oldest before adding new when at capacity.
            if (currentDepth >= _maxPackets && _channel.Reader.TryRead(out _))
                Interlocked.Increment(ref _clampDrops);

            if (_channel.Writer.TryWrite(packet))
            {
                Interlocked.Increment(ref _enqueued);
                return true;
            }
            Interlocked.Increment(ref _dropped);
            return false;
        }

        public bool TryDequeue(out T? packet)
        {
            if (_channel.Reader.TryRead(out var p))
            {
                Interlocked.Increment(ref _dequeued);
                _lastEmittedPacket = p;
                packet = p;
                return true;
            }
            packet = default;
            return false;
        }

        public void RecordEmitted() => Interlocked.Increment(ref _emittedThisSecond);
        public void ForgetLastEmitted() => _lastEmittedPacket = null;
        public void RecordStarvedTick()
        {
            Interlocked.Increment(ref _starvedTicksThisSecond);
            Interlocked.Increment(ref _totalStarvedTicks);
        }

        public StreamBufferStats GetStats()
        {
            long depthSamples = Interlocked.Read(ref _depthSamples);
            // Exchange reads and resets these per-second counters together. GetStats is therefore
            // not read-only, and each call starts a new interval.
            long emitted = Interlocked.Exchange(ref _emittedThisSecond, 0);
            long starved = Interlocked.Exchange(ref _starvedTicksThisSecond, 0);
            var stats = new StreamBufferStats
            {
                StreamId = _streamId,
                CurrentDepth = Count,
                MinDepth = _minDepth == int.MaxValue ? 0 : _minDepth,
                MaxDepth = _maxDepth,
                AvgDepth = depthSamples > 0 ? (double)_depthSum / depthSamples : 0,
                Enqueued = Interlocked.Read(ref _enqueued),
                Dequeued = Interlocked.Read(ref _dequeued),
                Dropped = Interlocked.Read(ref _dropped),
                ClampDrops = Interlocked.Read(ref _clampDrops),
                EmittedPerSec = emitted,
                StarvedTicksPerSec = starved,
                TotalStarvedTicks = Interlocked.Read(ref _totalStarvedTicks),
                PlaybackStarted = _playbackStarted
            };

            // Reset per-interval sampling
            _minDepth = int.MaxValue;
            _maxDepth = 0;
            _depthSum = 0;
            _depthSamples = 0;

            return stats;
        }
    }
}

/// <summary>
/// Per-stream buffer statistics.
/// </summary>
public sealed class StreamBufferStats
{
    public uint StreamId { get; init; }
    public int CurrentDepth { get; init; }
    public int MinDepth { get; init; }
    public int MaxDepth { get; init; }
    public double AvgDepth { get; init; }
    public long Enqueued { get; init; }
    public long Dequeued { get; init; }
    public long Dropped { get; init; }
    public long ClampDrops { get; init; }
    public long EmittedPerSec { get; init; }
    public long StarvedTicksPerSec { get; init; }
    public long TotalStarvedTicks { get; init; }
    public bool PlaybackStarted { get; init; }
}

/// <summary>
/// Aggregate pacer statistics emitted once per second.
/// </summary>
public sealed class VitaPacerStats
{
    public DateTimeOffset Timestamp { get; init; }
    public long TotalEnqueued { get; init; }
    public long TotalDequeued { get; init; }
    public long TotalDropped { get; init; }
    public long TotalStarvedTicks { get; init; }
    public int ActiveStreams { get; init; }
    public IReadOnlyList<StreamBufferStats> StreamStats { get; init; } = Array.Empty<StreamBufferStats>();
}
