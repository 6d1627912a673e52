using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// FlexRadio UDP 4992 discovery policy configuration.
/// This is intentionally narrow: only 4992 (primary discovery) and 4993 (alternate discovery) are allowed.
/// VITA-49 traffic on 4991 and other ports remain explicitly blocked.
/// </summary>
public sealed class FlexDiscoveryConfig
{
    /// <summary>
    /// Port 4992: FlexRadio primary discovery port.
    /// </summary>
    public const int DefaultDiscoveryPort = 4992;

    /// <summary>
    /// Port 4993: FlexRadio alternate discovery port.
    /// </summary>
    public const int AlternateDiscoveryPort = 4993;

    /// <summary>
    /// Set of ports that are allowed for FlexRadio discovery.
    /// Only 4992 and 4993 are permitted — all other ports (including 4991) are blocked.
    /// </summary>
    public HashSet<int> AllowedPorts { get; init; } = new()
    {
        DefaultDiscoveryPort,
        AlternateDiscoveryPort
    };

    /// <summary>
    /// Whether to enable local broadcast bridging.
    /// </summary>
    public bool EnableLocalBroadcast { get; init; } = true;

    /// <summary>
    /// Optional local bind interface name (e.g., "eth0", "wlan0").
    /// If null, bind to any interface.
    /// </summary>
    public string? LocalBindInterface { get; init; }

    /// <summary>
    /// Whether to use subnet-directed broadcast (e.g., 192.168.1.255) instead of 255.255.255.255.
    /// This bounds broadcast radius to the specific subnet.
    /// </summary>
    public bool UseSubnetBroadcast { get; init; }

    /// <summary>
    /// Maximum packets per second per source to prevent abuse.
    /// </summary>
    public int MaxPacketsPerSecond { get; init; } = 100;

    /// <summary>
    /// Maximum datagram size in bytes.
    /// </summary>
    public int MaxPayloadSize { get; init; } = 1472; // MTU - UDP header

    /// <summary>
    /// Timeout for discovery responses.
    /// </summary>
    public TimeSpan DiscoveryTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Default configuration with allowed FlexRadio discovery ports (4992, 4993).
    /// </summary>
    public static FlexDiscoveryConfig Default => new();

    /// <summary>
    /// Check if a port is allowed for FlexRadio discovery.
    /// Only 4992 and 4993 are permitted.
    /// </summary>
    public bool IsPortAllowed(int port) => AllowedPorts.Contains(port);

    /// <summary>
    /// Enable debug logging for discovery operations.
    /// </summary>
    public bool EnableDebugLogging { get; init; }
}

/// <summary>
/// Runtime statistics for FlexRadio discovery.
/// </summary>
public sealed class FlexDiscoveryStats
{
    /// <summary>
    /// These are plain settable properties; whoever counts traffic updates them.
    /// </summary>
    public long RequestsForwarded { get; set; }
    public long AnnouncementsReceived { get; set; }
    public long AnnouncementsRebroadcast { get; set; }
    public long PacketsRateLimited { get; set; }
    public long PacketsPortFiltered { get; set; }
    public long PacketsSizeFiltered { get; set; }
    public DateTimeOffset LastActivity { get; set; }
}

/// <summary>
/// Port policy validator for FlexRadio discovery traffic.
/// This is intentionally narrow — only 4992 and 4993 are allowed.
/// VITA-49 traffic on 4991 and all other ports remain explicitly blocked.
/// </summary>
public sealed class FlexDiscoveryPortPolicy
{
    private readonly HashSet<int> _allowedPorts;
    private readonly int _maxPayloadSize;

    // Rate limiter using token bucket algorithm
    private readonly TokenBucketRateLimiter _rateLimiter;

    public FlexDiscoveryPortPolicy(FlexDiscoveryConfig config)
    {
        // The set is shared by reference with the config, so later changes to config.AllowedPorts
        // also change this policy.
        _allowedPorts = config.AllowedPorts;
        _maxPayloadSize = config.MaxPayloadSize;
        // Bucket capacity and refill rate both equal MaxPacketsPerSecond. At 100 this allows a
        // burst of 100, then about one packet per 10 ms.
        _rateLimiter = new TokenBucketRateLimiter(config.MaxPacketsPerSecond);
    }

    public FlexDiscoveryPortPolicy() : this(FlexDiscoveryConfig.Default)
    {
    }

    /// <summary>
    /// Validate a packet for discovery traffic.
    /// Only 4992 and 4993 are permitted. All other ports return a port-not-allowed code.
    /// </summary>
    public int ValidatePacket(int destinationPort, int payloadSize)
    {
        // Check port
        if (!_allowedPorts.Contains(destinationPort))
        {
            // The port is checked first, so packets to a disallowed port never use a rate token.
            return ReasonCodes.FlexDiscovery.UnsupportedPort;
        }

        // Check size
        if (payloadSize > _maxPayloadSize)
        {
            // The limit is inclusive: 1472 bytes passes, 1473 is rejected.
            return ReasonCodes.FlexDiscovery.PayloadTooLarge;
        }

        // Check rate
        if (!_rateLimiter.TryAcquire())
        {
            // The rate check runs last, so a token is used only by a packet that would otherwise
            // return 0.
            return ReasonCodes.FlexDiscovery.RateLimited;
        }

        return 0;
    }

    /// <summary>
    /// Check if a port is allowed.
    /// </summary>
    public bool IsPortAllowed(int port) => _allowedPorts.Contains(port);

    /// <summary>
    /// Check if a packet size is allowed.
    /// </summary>
    public bool IsPayloadSizeAllowed(int size) => size <= _maxPayloadSize;

    /// <summary>
    /// Check rate limit without consuming.
    /// </summary>
    public bool CanSend() => _rateLimiter.CanAcquire();

    /// <summary>
    /// Reset the rate limiting counters for a new session.
    /// </summary>
    public void Reset() => _rateLimiter.Reset();
}

/// <summary>
/// Simple token bucket rate limiter using monotonic time.
/// </summary>
public sealed class TokenBucketRateLimiter
{
    private readonly int _maxTokens;
    private readonly double _tokensPerSecond;
    /// <summary>
    /// The lock serialises refill and consume, so concurrent callers cannot both spend the same
    /// token.
    /// </summary>
    private readonly Lock _lock = new();

    private double _tokens;
    private long _lastRefillTicks;

    public TokenBucketRateLimiter(int maxPerSecond)
    {
        // The bucket starts full, so a full second's quota may be sent at once.
        _maxTokens = maxPerSecond;
        _tokensPerSecond = maxPerSecond;
        _tokens = maxPerSecond;
        // Use TickCount64 for monotonic time (milliseconds since boot)
        _lastRefillTicks = Environment.TickCount64;
    }

    public bool TryAcquire()
    {
        lock (_lock)
        {
            RefillTokens();
            if (_tokens >= 1)
            {
                _tokens -= 1;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// This refills but never consumes. The answer can change before a later TryAcquire.
    /// </summary>
    public bool CanAcquire()
    {
        lock (_lock)
        {
            RefillTokens();
            return _tokens >= 1;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            // This refills to capacity and restarts the clock, so time before the reset earns no
            // tokens.
            _tokens = _maxTokens;
            _lastRefillTicks = Environment.TickCount64;
        }
    }

    public double CurrentTokens
    {
        get
        {
            lock (_lock)
            {
                RefillTokens();
                return _tokens;
            }
        }
    }

    /// <summary>
    /// Called only while holding _lock. Fractional tokens carry over. At 100 per second, 250 ms
    /// adds 25 tokens and 5 ms adds 0.5, always capped at _maxTokens.
    /// </summary>
    private void RefillTokens()
    {
        var now = Environment.TickCount64;
        var elapsedMs = now - _lastRefillTicks;
        var elapsedSeconds = elapsedMs / 1000.0;
        // The reference time moves forward on every call, so elapsed time is never counted twice.
        _lastRefillTicks = now;

        _tokens = Math.Min(_maxTokens, _tokens + elapsedSeconds * _tokensPerSecond);
    }
}

/// <summary>
/// Validation result for discovery packets.
/// </summary>
public readonly record struct DiscoveryValidationResult
{
    public required bool IsValid { get; init; }
    /// <summary>
    /// The private init means only the two factory methods set the code.
    /// </summary>
    public int ReasonCode { get; private init; }

    public static DiscoveryValidationResult Valid() => new() { IsValid = true, ReasonCode = 0 };

    public static DiscoveryValidationResult Invalid(int reasonCode) => new() { IsValid = false, ReasonCode = reasonCode };
}
