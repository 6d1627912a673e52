/*
 * Gathers per-stream audio packet timing, VITA49 sequence loss, burst and payload-size statistics
 * over one reporting interval. A receive path calls RecordArrival for each packet, and a
 * once-per-second caller takes a snapshot with GetAndResetStats, which also clears the interval
 * counters. Both methods share all mutable state under one lock, so they may run on different
 * threads.
 */
namespace ConnectivityPlane.SmartSdrCompat.Client;

using Microsoft.Extensions.Logging;

/// <summary>
/// Collects per-packet arrival statistics to diagnose packet timing, loss, and burstiness.
/// </summary>
public sealed class AudioArrivalDiagnostics
{
    private readonly uint _streamId;
    private readonly ILogger _logger;
    private int _packetsThisSecond;
    private int _seqGapsThisSecond;
    /// <summary>
    /// Zero means no earlier arrival, so a caller timestamp of exactly zero is treated as the first
    /// packet. This is not reset per interval, so the first gap of an interval is measured from the
    /// previous interval's last packet.
    /// </summary>
    private long _lastArrivalTicks;
    private long _maxGapMs;
    private readonly object _lock = new();
    /// <summary>
    /// Minus one means no sequence number seen yet. It survives resets, so continuity is checked
    /// across interval boundaries.
    /// </summary>
    private int _lastSeq = -1;
    private readonly List<long> _gapsThisSecond = new(200);
    private long _burstStartTicks;
    private int _currentBurstSize;
    private int _maxBurstSize;
    /// <summary>
    /// int.MaxValue is a sentinel for "no packets yet" and is reported as zero.
    /// </summary>
    private int _minPayloadBytes = int.MaxValue;
    private int _maxPayloadBytes;
    private long _payloadBytesSum;
    private int _payloadSampleCount;

    public AudioArrivalDiagnostics(uint streamId, ILogger logger)
    {
        _streamId = streamId;
        _logger = logger;
    }

    /// <summary>Record a packet arrival.</summary>
    public void RecordArrival(long nowTicks, int vitaSeq, int payloadBytes)
    {
        lock (_lock)
        {
            _packetsThisSecond++;

            // Detect VITA49 sequence gaps
            if (_lastSeq >= 0 && vitaSeq >= 0)
            {
                // The 4-bit VITA49 counter wraps, so after 15 the expected value is 0.
                var expected = (_lastSeq + 1) & 0x0F; // mod 16
                if (vitaSeq != expected)
                {
                    // Gap detected (might also be reorder, but usually loss)
                    var gap = vitaSeq >= expected ? vitaSeq - expected : (16 - expected) + vitaSeq;
                    // Wrap example: last 14, expected 15, received 2, so the gap is (16-15)+2 = 3,
                    // counting 15, 0 and 1 as lost.
                    _seqGapsThisSecond += gap;
                }
            }

            // A negative sequence skips both the gap check and this update, leaving the previous
            // value as the reference.
            if (vitaSeq >= 0) _lastSeq = vitaSeq;

            // Track gap between packets
            if (_lastArrivalTicks > 0)
            {
                // The difference is used as milliseconds (max gap, 5 ms burst limit), so nowTicks
                // must be in milliseconds.
                var gapMs = nowTicks - _lastArrivalTicks;
                _gapsThisSecond.Add(gapMs);
                _maxGapMs = Math.Max(_maxGapMs, gapMs);

                // Track bursts (consecutive packets with gap <= 5ms)
                if (gapMs <= 5)
                {
                    _currentBurstSize++;
                }
                else
                {
                    // A gap over 5 ms closes the current burst, records it if largest, and starts
                    // a new one counting this packet.
                    _maxBurstSize = Math.Max(_maxBurstSize, _currentBurstSize);
                    _currentBurstSize = 1;
                    _burstStartTicks = nowTicks;
                }
            }
            else
            {
                _currentBurstSize = 1;
                _burstStartTicks = nowTicks;
            }

            _lastArrivalTicks = nowTicks;

            // Track payload size stats
            _minPayloadBytes = Math.Min(_minPayloadBytes, payloadBytes);
            _maxPayloadBytes = Math.Max(_maxPayloadBytes, payloadBytes);
            _payloadBytesSum += payloadBytes;
            _payloadSampleCount++;
        }
    }

    /// <summary>Get stats for this second (call once per second per stream).</summary>
    public AudioArrivalStats GetAndResetStats()
    {
        lock (_lock)
        {
            // Calculate p95 gap
            var p95GapMs = 0L;
            var avgGapMs = 0L;
            if (_gapsThisSecond.Count > 0)
            {
                _gapsThisSecond.Sort();
                // With 20 gaps the index is 19, the largest; Min clamps the index for safety.
                var p95Idx = (int)(_gapsThisSecond.Count * 0.95);
                p95GapMs = _gapsThisSecond[Math.Min(p95Idx, _gapsThisSecond.Count - 1)];
                avgGapMs = _gapsThisSecond.Count > 0 ? _gapsThisSecond.Sum() / _gapsThisSecond.Count : 0;
            }

            // A burst still running at interval end is counted here.
            _maxBurstSize = Math.Max(_maxBurstSize, _currentBurstSize);

            // Loss is missing over expected, for example 5 gaps and 95 packets give 5.0%. Averages
            // use integer division and truncate.
            var stats = new AudioArrivalStats
            {
                StreamId = _streamId,
                PacketsThisSecond = _packetsThisSecond,
                SeqGapsDetected = _seqGapsThisSecond,
                LossPercent = _packetsThisSecond > 0 ? (_seqGapsThisSecond * 100.0) / (_packetsThisSecond + _seqGapsThisSecond) : 0,
                AvgGapMs = avgGapMs,
                P95GapMs = p95GapMs,
                MaxGapMs = _maxGapMs,
                MaxBurstSize = _maxBurstSize,
                MinPayloadBytes = _minPayloadBytes == int.MaxValue ? 0 : _minPayloadBytes,
                MaxPayloadBytes = _maxPayloadBytes,
                AvgPayloadBytes = _payloadSampleCount > 0 ? _payloadBytesSum / _payloadSampleCount : 0
            };

            // Reset for next interval
            _packetsThisSecond = 0;
            _seqGapsThisSecond = 0;
            _gapsThisSecond.Clear();
            _maxGapMs = 0;
            // Starts at one, so a burst continuing across the boundary restarts.
            _currentBurstSize = 1;
            _maxBurstSize = 0;
            _minPayloadBytes = int.MaxValue;
            _maxPayloadBytes = 0;
            _payloadBytesSum = 0;
            _payloadSampleCount = 0;

            return stats;
        }
    }
}

/// <summary>Summary statistics for audio packet arrivals.</summary>
public sealed class AudioArrivalStats
{
    /// <summary>
    /// Immutable snapshot of one interval, filled once by GetAndResetStats.
    /// </summary>
    public uint StreamId { get; init; }
    public int PacketsThisSecond { get; init; }
    public int SeqGapsDetected { get; init; }
    public double LossPercent { get; init; }
    public long AvgGapMs { get; init; }
    public long P95GapMs { get; init; }
    public long MaxGapMs { get; init; }
    public int MaxBurstSize { get; init; }
    public int MinPayloadBytes { get; init; }
    public int MaxPayloadBytes { get; init; }
    public long AvgPayloadBytes { get; init; }
}
