/*
 * Builds timestamped UDP envelopes and checks each one at ingress against limits for the audio,
 * waterfall and FFT streams. Each port policy runs an envelope through a port check, a size check,
 * an optional bandwidth check and then a rate limiter, in that order, and returns an
 * RxValidationResult. RxStreamStats counts received and dropped packets, smooths jitter and
 * measures loss over a five-second window. Its values, together with RxQualityThresholds, feed
 * RxStreamQualitySnapshot.DetermineLevel. JitterBuffer holds packets in a bounded channel and
 * keeps its reader waiting until a set number of packets has arrived.
 */
using System.Text.Json.Serialization;
using ConnectivityPlane.Contracts;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Holds forwarding and drop counters for the runtime path; the totals are computed from the stored
/// fields on each read rather than stored themselves.
/// </summary>
public readonly record struct FlexRuntimeStatsSnapshot
{
    public long PacketsForwardedClientToGateway { get; init; }
    public long PacketsForwardedGatewayToClient { get; init; }
    public long BytesForwardedClientToGateway { get; init; }
    public long BytesForwardedGatewayToClient { get; init; }
    public long PacketsDroppedUnsupportedPort { get; init; }
    public long PacketsDroppedPayloadTooLarge { get; init; }
    public long PacketsDroppedRateLimited { get; init; }
    public long PacketsDroppedTxBlocked { get; init; }
    public long PacketsDroppedSessionNotReady { get; init; }
    public DateTimeOffset LastActivity { get; init; }

    public long TotalPacketsForwarded => PacketsForwardedClientToGateway + PacketsForwardedGatewayToClient;
    public long TotalBytesForwarded => BytesForwardedClientToGateway + BytesForwardedGatewayToClient;
    /// <summary>
    /// Adds all five drop counters, so each drop is counted once whatever its reason; for example,
    /// 2 unsupported-port drops plus 3 rate-limited drops give 5.
    /// </summary>
    public long TotalPacketsDropped =>
        PacketsDroppedUnsupportedPort +
        PacketsDroppedPayloadTooLarge +
        PacketsDroppedRateLimited +
        PacketsDroppedTxBlocked +
        PacketsDroppedSessionNotReady;
}

/// <summary>
/// The two factories set the same fields and differ only in Direction; each stamps TimestampMs with
/// the current UTC time in Unix milliseconds at the moment of the call.
/// </summary>
public static class RuntimeUdpEnvelopeFactory
{
    /// <summary>
    /// The ushort casts lose nothing because IPEndPoint.Port is already limited to 0 through 65535.
    /// </summary>
    public static UdpDatagramEnvelope CreateRuntimeRequest(
        Guid sessionId,
        System.Net.IPEndPoint source,
        System.Net.IPEndPoint destination,
        byte[] payload) =>
        new()
        {
            SessionId = sessionId,
            Direction = UdpDirection.ClientToGateway,
            SourceAddress = source.Address,
            SourcePort = (ushort)source.Port,
            DestinationAddress = destination.Address,
            DestinationPort = (ushort)destination.Port,
            Payload = payload,
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

    /// <summary>
    /// Source and destination are taken from the given endpoints as they are, so the caller decides
    /// which side is the gateway; only Direction marks the envelope as a response.
    /// </summary>
    public static UdpDatagramEnvelope CreateRuntimeResponse(
        Guid sessionId,
        System.Net.IPEndPoint source,
        System.Net.IPEndPoint destination,
        byte[] payload) =>
        new()
        {
            SessionId = sessionId,
            Direction = UdpDirection.GatewayToClient,
            SourceAddress = source.Address,
            SourcePort = (ushort)source.Port,
            DestinationAddress = destination.Address,
            DestinationPort = (ushort)destination.Port,
            Payload = payload,
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
}

/// <summary>
/// Policy and validation rules for FlexRadio Audio Stream RX (Float32 stereo).
/// Operates on specific RX ports 4993-4995 by default.
/// </summary>
public sealed class FlexAudioRxConfig
{
    /// <summary>
    /// Allowed destination ports for Audio Stream. Default: 4993-4995.
    /// </summary>
    public HashSet<int> AllowedPorts { get; init; } = new()
    {
        FlexAudioRxConfig.DefaultDaxRxPortStart,
        FlexAudioRxConfig.DefaultDaxRxPortStart + 1,
        FlexAudioRxConfig.DefaultDaxRxPortEnd
    };

    /// <summary>
    /// Reasonable default for Audio Stream datagrams (~128 frames × 8 bytes).
    /// </summary>
    public int MaxDatagramSize { get; init; } = 1472;

    /// <summary>
    /// Target buffer depth in milliseconds for jitter accommodation.
    /// </summary>
    public int TargetBufferMs { get; init; } = 100;

    /// <summary>
    /// Has no initializer, so it holds the enum's default value; JitterBuffer maps DropOldest to
    /// discarding the oldest queued item and maps every other value to discarding the newest.
    /// </summary>
    public RxDropPolicy DropPolicy { get; init; }

    /// <summary>
    /// FlexAudioRxPortPolicy reads this once in its constructor to size its TokenBucketRateLimiter.
    /// </summary>
    public int RateLimitPps { get; init; } = 500;

    public int MaxBufferPackets { get; init; } = 100;

    public RxQualityThresholds QualityThresholds { get; init; } = RxQualityThresholds.Default;

    /// <summary>
    /// Together with DefaultDaxRxPortStart + 1 in AllowedPorts, the default set is 4993, 4994 and
    /// 4995.
    /// </summary>
    public const int DefaultDaxRxPortStart = 4993;
    public const int DefaultDaxRxPortEnd = 4995;

    /// <summary>
    /// Default and ClientPermissive are single shared objects, and the HashSet behind AllowedPorts
    /// can still be changed, which would affect every holder of that instance.
    /// </summary>
    public static FlexAudioRxConfig Default { get; } = new();

    /// <summary>
    /// A null AllowedPorts turns the port check off in the policy, and the size, rate and buffer
    /// limits are raised well above the defaults.
    /// </summary>
    public static FlexAudioRxConfig ClientPermissive { get; } = new()
    {
        AllowedPorts = null,
        MaxDatagramSize = 65535,
        RateLimitPps = 50000,
        MaxBufferPackets = 1000
    };
}

/// <summary>
/// Policy and validation rules for FlexRadio Waterfall update RX.
/// Operates on UDP port 4996 by default.
/// </summary>
public sealed class FlexWaterfallConfig
{
    /// <summary>
    /// Allowed destination port for Waterfall. Default: 4996.
    /// </summary>
    public HashSet<int> AllowedPorts { get; init; } = new() { FlexWaterfallConfig.DefaultWaterfallPort };

    /// <summary>
    /// Reasonable default for waterfall datagrams with downsampled frames.
    /// Note: Pre-update byte may reduce effective payload capacity by 1 byte.
    /// </summary>
    public int MaxDatagramSize { get; init; } = 1472;

    /// <summary>
    /// The waterfall policy doubles this value to size its frame-rate limiter, so the default 15
    /// gives a capacity of 30.
    /// </summary>
    public int TargetFps { get; init; } = 15;

    /// <summary>
    /// The policy compares this against kilobits computed from the bytes counted since the start of
    /// its current one-second window.
    /// </summary>
    public int MaxBandwidthKbps { get; init; } = 2000;

    public WaterfallDownsamplePolicy DownsamplePolicy { get; init; } = WaterfallDownsamplePolicy.DropFrames;

    public int MaxBufferFrames { get; init; } = 30;

    public RxQualityThresholds QualityThresholds { get; init; } = RxQualityThresholds.Default;

    /// <summary>
    /// Has the same value as FlexFFTConfig.DefaultFFTPort, so with both defaults the waterfall and
    /// FFT policies accept the same destination port.
    /// </summary>
    public const int DefaultWaterfallPort = 4996;

    public static FlexWaterfallConfig Default { get; } = new();

    /// <summary>
    /// A null AllowedPorts disables the port check, and DownsamplePolicy None is set together with
    /// raised rate, bandwidth and buffer limits.
    /// </summary>
    public static FlexWaterfallConfig ClientPermissive { get; } = new()
    {
        AllowedPorts = null,
        MaxDatagramSize = 65535,
        TargetFps = 120,
        MaxBandwidthKbps = 100000,
        DownsamplePolicy = WaterfallDownsamplePolicy.None,
        MaxBufferFrames = 300
    };
}

/// <summary>
/// Shared quality thresholds for degradation detection.
/// </summary>
public sealed class RxQualityThresholds
{
    /// <summary>
    /// DetermineLevel reads these limits: a value above a Degraded limit means Unusable, and a
    /// value above only a Good limit means Degraded.
    /// </summary>
    public double GoodLossPercent { get; init; } = 1.0;
    public double DegradedLossPercent { get; init; } = 5.0;
    public double GoodJitterMs { get; init; } = 20.0;
    public double DegradedJitterMs { get; init; } = 100.0;

    public static RxQualityThresholds Default { get; } = new();
}

/// <summary>
/// Port policy for FlexAudioRx — enforces port/rate/buffer bounds.
/// </summary>
public sealed class FlexAudioRxPortPolicy
{
    /// <summary>
    /// The config is kept by reference, so ValidatePacket reads AllowedPorts and MaxDatagramSize
    /// from it on every call.
    /// </summary>
    private FlexAudioRxConfig _config;
    private readonly TokenBucketRateLimiter _rateLimiter;

    /// <summary>
    /// The limiter is sized once, from RateLimitPps.
    /// </summary>
    public FlexAudioRxPortPolicy(FlexAudioRxConfig config)
    {
        _config = config;
        _rateLimiter = new TokenBucketRateLimiter(_config.RateLimitPps);
    }

    /// <summary>
    /// Validate envelope at API ingress — enforces port policy and rate limits.
    /// </summary>
    public RxValidationResult ValidatePacket(UdpDatagramEnvelope envelope)
    {
        // Port check (configurable; default allows 4993-4995)
        if (_config.AllowedPorts != null && !_config.AllowedPorts.Contains(envelope.DestinationPort))
        {
            return RxValidationResult.Invalid(ReasonCodes.FlexAudioRx.UnsupportedPort, $"Port {envelope.DestinationPort} not allowed");
        }

        // Size check
        if (envelope.Payload.Length > _config.MaxDatagramSize)
        {
            // An oversized payload is rejected here, before the rate limiter runs, so it takes no
            // token.
            return RxValidationResult.Invalid(6422, $"Payload {envelope.Payload.Length} exceeds max {_config.MaxDatagramSize}");
        }

        // A token is taken only after the port and size checks pass, so packets rejected by those
        // checks do not use up the rate limit.
        if (!_rateLimiter.TryAcquire())
        {
            return RxValidationResult.Invalid(ReasonCodes.FlexAudioRx.RateLimited, "Rate limit exceeded");
        }

        return RxValidationResult.Valid();
    }
}

/// <summary>
/// Port policy for FlexWaterfallRx — enforces bandwidth and frame rate bounds.
/// </summary>
public sealed class FlexWaterfallPortPolicy
{
    /// <summary>
    /// Kept by reference, as in the audio policy; TargetFps is read only in the constructor.
    /// </summary>
    private FlexWaterfallConfig _config;
    private readonly TokenBucketRateLimiter _rateLimiter;
    /// <summary>
    /// This counter and _lastResetTicks form a one-second counting window based on TickCount64
    /// milliseconds; the Interlocked calls keep each single read or write atomic between threads.
    /// </summary>
    private long _bytesThisSecond;
    private long _lastResetTicks;

    public FlexWaterfallPortPolicy(FlexWaterfallConfig config)
    {
        _config = config;
        // The frame limiter's capacity is twice TargetFps; for example, 15 fps gives 30.
        _rateLimiter = new TokenBucketRateLimiter(_config.TargetFps * 2);
        // The first window starts when the policy is built, not when the first packet arrives.
        _lastResetTicks = Environment.TickCount64;
    }

    /// <summary>
    /// Validate envelope at API ingress — enforces port policy, bandwidth, and rate limits.
    /// </summary>
    public RxValidationResult ValidatePacket(UdpDatagramEnvelope envelope)
    {
        if (_config.AllowedPorts != null && !_config.AllowedPorts.Contains(envelope.DestinationPort))
        {
            return RxValidationResult.Invalid(ReasonCodes.FlexWaterfall.UnsupportedPort, $"Port {envelope.DestinationPort} not allowed");
        }

        // Size check
        if (envelope.Payload.Length > _config.MaxDatagramSize)
        {
            return RxValidationResult.Invalid(ReasonCodes.FlexWaterfall.FrameDropped, $"Payload {envelope.Payload.Length} exceeds max {_config.MaxDatagramSize}");
        }

        var now = Environment.TickCount64;
        // Once at least 1000 ms have passed since the last reset, the byte count starts over and
        // the window start moves to now.
        if (now - _lastResetTicks >= 1000)
        {
            Interlocked.Exchange(ref _bytesThisSecond, 0);
            Interlocked.Exchange(ref _lastResetTicks, now);
        }
        // The bytes are added before the limit is compared, so the packet under test counts. A
        // packet later rejected for bandwidth or frame rate still stays in this window's total.
        var bytesThisSecond = Interlocked.Add(ref _bytesThisSecond, envelope.Payload.Length);
        // Takes the bytes in the window times 8, divided by 1000, with integer division. For
        // example, 260,000 bytes gives 2080 kbps, above the default 2000; 250,000 bytes gives
        // exactly 2000 and passes because the test is strictly greater.
        var kbps = (bytesThisSecond * 8) / 1000;
        if (kbps > _config.MaxBandwidthKbps)
        {
            return RxValidationResult.Invalid(ReasonCodes.FlexWaterfall.BandwidthExceeded, $"Bandwidth {kbps} Kbps exceeds max {_config.MaxBandwidthKbps} Kbps");
        }

        // Frame rate check
        if (!_rateLimiter.TryAcquire())
        {
            // The frame limiter runs last, so only packets that passed the port, size and
            // bandwidth checks take a token; oversized payloads and frame-rate rejections share
            // the FrameDropped code.
            return RxValidationResult.Invalid(ReasonCodes.FlexWaterfall.FrameDropped, "Frame rate limit exceeded");
        }

        return RxValidationResult.Valid();
    }
}

/// <summary>
/// Configuration for FlexFFT RX port policy validation.
/// </summary>
public sealed class FlexFFTConfig
{
    /// <summary>
    /// Allowed destination port for FFT data (default 4996)
    /// </summary>
    public const int DefaultFFTPort = 4996;

    /// <summary>
    /// The FFT defaults follow the waterfall layout with twice the frame rate and bandwidth: 30 fps
    /// and 4000 kbps.
    /// </summary>
    public HashSet<int> AllowedPorts { get; init; } = new() { FlexFFTConfig.DefaultFFTPort };
    public int MaxDatagramSize { get; init; } = 1472;
    public int TargetFps { get; init; } = 30;
    public int MaxBandwidthKbps { get; init; } = 4000;
    public int MaxBufferFrames { get; init; } = 100;

    public RxQualityThresholds QualityThresholds { get; init; } = RxQualityThresholds.Default;

    public static FlexFFTConfig Default { get; } = new();

    /// <summary>
    /// A null AllowedPorts skips the port check, and the other limits are raised for permissive
    /// use.
    /// </summary>
    public static FlexFFTConfig ClientPermissive { get; } = new()
    {
        AllowedPorts = null,
        MaxDatagramSize = 65535,
        TargetFps = 120,
        MaxBandwidthKbps = 100000,
        MaxBufferFrames = 300
    };
}

/// <summary>
/// Port policy for FlexFFTRx — enforces port/rate/buffer bounds for FFT data.
/// </summary>
public sealed class FlexFFTPortPolicy
{
    private FlexFFTConfig _config;
    private readonly TokenBucketRateLimiter _rateLimiter;
    private long _bytesThisSecond;
    private long _lastResetTicks;

    public FlexFFTPortPolicy(FlexFFTConfig config)
    {
        _config = config;
        // With the default 30 fps, the frame limiter's capacity is 60.
        _rateLimiter = new TokenBucketRateLimiter(_config.TargetFps * 2);
        _lastResetTicks = Environment.TickCount64;
    }

    /// <summary>
    /// Validate FFT datagram against port, size, bandwidth, and rate policies.
    /// </summary>
    public RxValidationResult ValidatePacket(UdpDatagramEnvelope envelope)
    {
        if (_config.AllowedPorts != null && !_config.AllowedPorts.Contains(envelope.DestinationPort))
        {
            return RxValidationResult.Invalid(ReasonCodes.FlexFFT.UnsupportedPort, $"Port {envelope.DestinationPort} not allowed");
        }

        // Size check
        if (envelope.Payload.Length > _config.MaxDatagramSize)
        {
            return RxValidationResult.Invalid(ReasonCodes.FlexFFT.FrameDropped, $"Payload {envelope.Payload.Length} exceeds max {_config.MaxDatagramSize}");
        }

        // Bandwidth check
        var now = Environment.TickCount64;
        if (now - _lastResetTicks >= 1000)
        {
            Interlocked.Exchange(ref _bytesThisSecond, 0);
            Interlocked.Exchange(ref _lastResetTicks, now);
        }
        var bytesThisSecond = Interlocked.Add(ref _bytesThisSecond, envelope.Payload.Length);
        // For example, 500,000 bytes in one window gives 4000 kbps, which passes the default 4000.
        // One more 1472-byte datagram makes 501,472 bytes, or 4011 kbps, and is rejected.
        var kbps = (bytesThisSecond * 8) / 1000;
        if (kbps > _config.MaxBandwidthKbps)
        {
            return RxValidationResult.Invalid(ReasonCodes.FlexFFT.BandwidthExceeded, $"Bandwidth {kbps} Kbps exceeds max {_config.MaxBandwidthKbps} Kbps");
        }

        // Frame rate check
        if (!_rateLimiter.TryAcquire())
        {
            return RxValidationResult.Invalid(ReasonCodes.FlexFFT.FrameDropped, "Frame rate limit exceeded");
        }

        return RxValidationResult.Valid();
    }
}

/// <summary>
/// Result of validating an incoming packet at the API boundary.
/// </summary>
public readonly record struct RxValidationResult(
    bool IsValid,
    int ReasonCode,
    string? Detail)
{
    /// <summary>
    /// IsValid is what tells results apart; a reason code of 0 and a null detail mark success.
    /// </summary>
    public static RxValidationResult Valid() => new(true, 0, null);

    public static RxValidationResult Invalid(int reasonCode, string detail) =>
        new(false, reasonCode, detail);
}

/// <summary>
/// Tracks statistics for received UDP stream (audio/waterfall).
/// Thread-safe for concurrent reception.
/// </summary>
public sealed class RxStreamStats
{
    /// <summary>
    /// The lifetime totals are read and written with Interlocked, so concurrent receivers and
    /// readers see whole 64-bit values.
    /// </summary>
    private long _packetsReceived;
    private long _packetsDropped;
    private long _bytesReceived;
    private long _lastPacketTimestampMs;
    /// <summary>
    /// Holds the smoothed absolute deviation from the expected interval; it changes only inside
    /// _jitterLock.
    /// </summary>
    private double _jitterEmaMs;
    private readonly int _expectedInterPacketMs;
    private readonly Lock _jitterLock = new();

    // Check rolling window every 5 seconds
    private long _windowStartMs;
    /// <summary>
    /// These window counters drive GetPacketLossPercent and are zeroed together when a new window
    /// starts; RecordDropped never resets them, so only received packets move the window forward.
    /// </summary>
    private long _windowPacketsReceived;
    private long _windowPacketsDropped;
    private const int WindowSizeMs = 5000;
    private const double JitterEmaAlpha = 0.125; // EMA smoothing factor

    /// <summary>
    /// Jitter is measured against expectedInterPacketMs; the default of 20 ms matches 50 packets
    /// per second.
    /// </summary>
    public RxStreamStats(int expectedInterPacketMs = 20)
    {
        _expectedInterPacketMs = expectedInterPacketMs;
    }

    public long PacketsReceived => Interlocked.Read(ref _packetsReceived);
    public long PacketsDropped => Interlocked.Read(ref _packetsDropped);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);
    public double JitterMs => Volatile.Read(ref _jitterEmaMs);
    public DateTimeOffset LastActivity { get; private set; }

    public void RecordReceived(int payloadSize, long timestampMs)
    {
        // The window is checked before this packet is counted, so a packet that starts a new
        // window counts in it. Because the window start begins at 0, the first packet with a
        // timestamp of 5000 or more resets at once.
        MaybeResetWindow(timestampMs);

        Interlocked.Increment(ref _packetsReceived);
        Interlocked.Add(ref _bytesReceived, payloadSize);
        Interlocked.Increment(ref _windowPacketsReceived);

        // Update jitter (EMA of inter-packet timing deviation). The lock keeps the previous
        // timestamp, the jitter and the new timestamp consistent between concurrent callers.
        lock (_jitterLock)
        {
            var lastTimeStamp = Interlocked.Read(ref _lastPacketTimestampMs);
            // A stored timestamp of 0 means there is no earlier packet, so the first packet only
            // sets the baseline and leaves jitter unchanged.
            if (lastTimeStamp > 0)
            {
                var interval = timestampMs - lastTimeStamp;
                var deviation = Math.Abs(interval - _expectedInterPacketMs);

                // Exponential moving average
                var currentJitter = Volatile.Read(ref _jitterEmaMs);
                // With alpha 0.125 and a starting jitter of 0, a 30 ms gap against 20 expected
                // gives a deviation of 10 and a jitter of 1.25. A following 20 ms gap gives 1.25 +
                // 0.125 × (0 − 1.25) = 1.09375.
                var newJitter = currentJitter + JitterEmaAlpha * (deviation - currentJitter);
                Volatile.Write(ref _jitterEmaMs, newJitter);
            }
            // The timestamp is stored even for the first packet, so the next call measures its
            // interval from this one.
            Interlocked.Exchange(ref _lastPacketTimestampMs, timestampMs);
        }
        // LastActivity takes the wall-clock time of recording, not the timestamp passed in.
        LastActivity = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Adds one to both the lifetime and the window drop counts and refreshes LastActivity.
    /// </summary>
    public void RecordDropped(int reasonCode)
    {
        Interlocked.Increment(ref _packetsDropped);
        Interlocked.Increment(ref _windowPacketsDropped);
        LastActivity = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Covers only the current window; for example, 97 received and 3 dropped give 3 × 100 / 100 =
    /// 3 percent.
    /// </summary>
    public double GetPacketLossPercent()
    {
        var received = Interlocked.Read(ref _windowPacketsReceived);
        var dropped = Interlocked.Read(ref _windowPacketsDropped);
        var total = received + dropped;

        // An empty window returns 0 rather than dividing by zero.
        if (total <= 0) return 0.0;
        return dropped * 100.0 / total;
    }

    /// <summary>
    /// Uses lifetime totals, not the window, and assumes 50 packets per second rather than
    /// measuring the rate.
    /// </summary>
    public double GetEstimatedBitrateKbps()
    {
        var bytes = Interlocked.Read(ref _bytesReceived);
        var packets = Interlocked.Read(ref _packetsReceived);
        if (packets == 0) return 0.0;

        // Uses integer division; for example, 10,000 bytes over 7 packets gives 1428, and 1428 ×
        // 50 × 8 / 1000 = 571.2 kbps.
        var avgPacketSize = bytes / packets;

        // 50fps reference rate (20ms per packet)
        const long referenceFps = 50;
        return (avgPacketSize * referenceFps * 8) / 1000.0;
    }

    /// <summary>
    /// Each field is read separately, so values can come from slightly different moments if packets
    /// arrive during the call.
    /// </summary>
    public RxStreamStatsSnapshot GetSnapshot()
    {
        return new RxStreamStatsSnapshot
        {
            PacketsReceived = PacketsReceived,
            PacketsDropped = PacketsDropped,
            BytesReceived = BytesReceived,
            JitterMs = JitterMs,
            PacketLossPercent = GetPacketLossPercent(),
            EstimatedBitrateKbps = GetEstimatedBitrateKbps(),
            LastActivity = LastActivity
        };
    }

    private void MaybeResetWindow(long timestampMs)
    {
        var windowStart = Interlocked.Read(ref _windowStartMs);
        // A timestamp 5000 ms or more past the window start opens a new window at that timestamp;
        // earlier timestamps, including ones that go backwards, keep the current window.
        if (timestampMs - windowStart >= WindowSizeMs)
        {
            Interlocked.Exchange(ref _windowStartMs, timestampMs);
            Interlocked.Exchange(ref _windowPacketsReceived, 0);
            Interlocked.Exchange(ref _windowPacketsDropped, 0);
        }
    }
}

/// <summary>
/// Immutable snapshot of RX stream stats at a point in time.
/// </summary>
public sealed class RxStreamStatsSnapshot
{
    public long PacketsReceived { get; init; }
    public long PacketsDropped { get; init; }
    public long BytesReceived { get; init; }
    public double JitterMs { get; init; }
    public double PacketLossPercent { get; init; }
    public double EstimatedBitrateKbps { get; init; }
    public DateTimeOffset LastActivity { get; init; }
    /// <summary>
    /// Covers the whole lifetime, not the loss window.
    /// </summary>
    public long TotalPackets => PacketsReceived + PacketsDropped;
}

/// <summary>
/// Quality snapshot for diagnostic reporting.
/// </summary>
public sealed class RxStreamQualitySnapshot
{
    public RxStreamQualityLevel Level { get; init; }
    public double PacketLossPercent { get; init; }
    public double JitterMs { get; init; }
    public double AchievedFps { get; init; }
    public double TargetFps { get; init; }
    public string? DegradationReason { get; init; }
    public DateTimeOffset Timestamp { get; init; }

    public static RxStreamQualityLevel DetermineLevel(
        double lossPercent,
        double jitterMs,
        RxQualityThresholds thresholds)
    {
        // The worse band is tested first. With the defaults, 0.5 percent loss and 150 ms jitter
        // give Unusable, and 3 percent loss and 10 ms jitter give Degraded.
        if (lossPercent > thresholds.DegradedLossPercent ||
            jitterMs > thresholds.DegradedJitterMs)
        {
            return RxStreamQualityLevel.Unusable;
        }

        // The comparisons are strictly greater, so exactly 5 percent loss is Degraded and exactly
        // 1 percent loss with jitter at or below 20 ms is Good.
        if (lossPercent > thresholds.GoodLossPercent ||
            jitterMs > thresholds.GoodJitterMs)
        {
            return RxStreamQualityLevel.Degraded;
        }

        return RxStreamQualityLevel.Good;
    }
}

/// <summary>
/// Bounded jitter buffer for absorbing inter-packet timing variance.
/// </summary>
public sealed class JitterBuffer<T> where T : class
{
    /// <summary>
    /// Each packet is stored with its timestamp, but readers get back only the packet.
    /// </summary>
    private readonly System.Threading.Channels.Channel<TimestampedPacket<T>> _channel;
    private readonly int _primeCount;
    private readonly RxDropPolicy _dropPolicy;
    private long _packetsDropped;
    /// <summary>
    /// The reader sets this after the priming wait, so later DequeueAsync calls skip the wait.
    /// </summary>
    private bool _bufferPrimed;
    /// <summary>
    /// RunContinuationsAsynchronously keeps a waiting reader's continuation off the writer thread
    /// that completes priming.
    /// </summary>
    private readonly TaskCompletionSource _primed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public JitterBuffer(int primeCount, int maxPackets, RxDropPolicy dropPolicy)
    {
        // A primeCount below 1 is raised to 1.
        _primeCount = Math.Max(1, primeCount);
        _dropPolicy = dropPolicy;

        // maxPackets bounds the channel. SingleReader promises the channel one consumer at a time,
        // so TryDequeue and DequeueAsync must not run concurrently; many writers are allowed.
        var options = new System.Threading.Channels.BoundedChannelOptions(maxPackets)
        {
            FullMode = dropPolicy switch
            {
                RxDropPolicy.DropOldest => System.Threading.Channels.BoundedChannelFullMode.DropOldest,
                _ => System.Threading.Channels.BoundedChannelFullMode.DropNewest
            },
            SingleReader = true,
            SingleWriter = false
        };

        _channel = System.Threading.Channels.Channel.CreateBounded<TimestampedPacket<T>>(options);
    }
    public long PacketsDropped => Interlocked.Read(ref _packetsDropped);
    public int PrimeThreshold => _primeCount;

    public bool TryEnqueue(T packet, long timestampMs)
    {
        var tagged = new TimestampedPacket<T>(packet, timestampMs);

        // In the DropOldest and DropNewest full modes, a full channel discards an item to make
        // room instead of refusing the write, so TryWrite returns false after the writer has been
        // completed.
        if (_channel.Writer.TryWrite(tagged))
        {
            // The writer side sets the priming signal once the queued count reaches the threshold;
            // later calls find the task already completed, and TrySetResult does nothing.
            if (_channel.Reader.Count >= _primeCount)
            {
                _primed.TrySetResult();
            }
            return true;
        }

        // Counts refused writes; items the channel discards because it was full are not counted
        // here.
        Interlocked.Increment(ref _packetsDropped);
        return false;
    }

    /// <summary>
    /// Reads without waiting and skips priming, so it can return packets before the threshold is
    /// reached.
    /// </summary>
    public bool TryDequeue(out T? packet)
    {
        if (_channel.Reader.TryRead(out var tagged))
        {
            packet = tagged.Packet;
            return true;
        }

        packet = null;
        return false;
    }

    public async ValueTask<T?> DequeueAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_bufferPrimed)
            {
                // Priming happens once: the reader holds back until a write brings at least
                // _primeCount packets into the queue. If the writer completes before that, the
                // packets already queued are released and null follows once they are read.
                await _primed.Task.WaitAsync(cancellationToken);
                _bufferPrimed = true;
            }

            // After priming, this waits for the next packet.
            var packet = await _channel.Reader.ReadAsync(cancellationToken);
            return packet.Packet;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns null instead of throwing, so from the return value alone a
            // caller cannot tell it apart from a closed, drained channel.
            return null;
        }
        catch (System.Threading.Channels.ChannelClosedException)
        {
            // ReadAsync throws this once the writer is completed and the queue is empty.
            return null;
        }
    }

    public int Count => _channel.Reader.Count;

    /// <summary>
    /// Completing the writer makes later TryEnqueue calls fail.
    /// </summary>
    public void Complete()
    {
        _channel.Writer.Complete();
        // Setting the priming signal here wakes a reader still waiting below the threshold, so it
        // can drain whatever remains.
        _primed.TrySetResult();
    }
}
