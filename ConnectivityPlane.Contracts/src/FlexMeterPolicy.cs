using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// FlexMeter PCC/PCAP compatibility configuration.
/// FlexMeter sends PCC packets to one or more destination ports.
/// This config defines which ports are allowed per session.
/// </summary>
public sealed class FlexMeterConfig
{
    /// <summary>Default FlexMeter destination port.</summary>
    public const int DefaultMeterPort = 4993;

    /// <summary>Allowed destination ports. Null = any port is accepted.</summary>
    public HashSet<int> AllowedPorts { get; init; } = [DefaultMeterPort, 4996];

    /// <summary>Maximum datagram size (IP MTU minus headers).</summary>
    public int MaxDatagramSize { get; init; } = 1472;

    /// <summary>Rate limit: packets per second per port.</summary>
    public int RateLimitPps { get; init; } = 100;

    /// <summary>Quality thresholds (playback ratio bands).</summary>
    public RxQualityThresholds QualityThresholds { get; init; } = RxQualityThresholds.Default;

    /// <summary>Default configuration for FlexMeter.</summary>
    public static FlexMeterConfig Default { get; } = new()
    {
        AllowedPorts = [DefaultMeterPort, 4996],
        MaxDatagramSize = 1472,
        RateLimitPps = 100
    };

    /// <summary>Permissive configuration: any port is acceptable (per-session allow-list controls enforcement).</summary>
    public static FlexMeterConfig ClientPermissive { get; } = new()
    {
        AllowedPorts = null!,
        MaxDatagramSize = 65535,
        RateLimitPps = 50000
    };
}

/// <summary>
/// Per-port validation policy for PCC packets.
/// Validates port allow-list, datagram size, and rate limiting.
/// </summary>
public sealed class FlexMeterPortPolicy
{
    private readonly FlexMeterConfig _config;
    private readonly ConcurrentDictionary<int, TokenBucketRateLimiter> _rateLimiters = new();

    public FlexMeterPortPolicy(FlexMeterConfig config)
    {
        _config = config;
    }

    /// <summary>Validate a PCC datagram envelope.</summary>
    public RxValidationResult ValidatePacket(UdpDatagramEnvelope envelope)
    {
        // Size check
        if (envelope.Payload.Length > _config.MaxDatagramSize)
        {
            return RxValidationResult.Invalid(ReasonCodes.FlexMeter.PacketDropped, $"Payload {envelope.Payload.Length} exceeds max {_config.MaxDatagramSize}");
        }

        // Port allow-list
        if (_config.AllowedPorts is not null && !_config.AllowedPorts.Contains(envelope.DestinationPort))
        {
            return RxValidationResult.Invalid(ReasonCodes.FlexMeter.PortFiltered, $"Port {envelope.DestinationPort} not in allowed set");
        }

        // Rate limit, one bucket per destination port
        if (!_rateLimiters.GetOrAdd(envelope.DestinationPort, _ => new TokenBucketRateLimiter(_config.RateLimitPps)).TryAcquire())
        {
            return RxValidationResult.Invalid(ReasonCodes.FlexMeter.RateLimited, "Rate limit exceeded");
        }

        return RxValidationResult.Valid();
    }
}
