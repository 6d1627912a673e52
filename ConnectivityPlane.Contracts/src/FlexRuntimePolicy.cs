using System.Runtime.InteropServices;
using System.Text;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// FlexRadio UDP 4991 runtime policy configuration.
/// This establishes the runtime policy for FlexRadio UDP 4991,
/// while keeping the implementation narrow, testable, and explicit.
/// </summary>
public sealed class FlexRuntimeConfig
{
    /// <summary>
    /// Port 4991: Primary FlexRadio command/control port.
    /// </summary>
    public const int DefaultCommandPort = 4991;

    /// <summary>
    /// Port 4991: Also carries VITA-49 packet traffic.
    /// </summary>
    public const int DefaultVitaPort = 4991;

    /// <summary>
    /// Set of ports that are allowed for FlexRadio runtime.
    /// Only 4991 is permitted — all other ports are blocked.
    /// </summary>
    public HashSet<int> AllowedPorts { get; init; } = new()
    {
        DefaultCommandPort,
    };

    /// <summary>
    /// Maximum datagram size in bytes (MTU - UDP header).
    /// </summary>
    public int MaxDatagramSize { get; init; } = 1472;

    /// <summary>
    /// Whether TX (transmit) command forwarding is explicitly enabled.
    /// Default is false (disabled) for safety.
    /// </summary>
    public bool TxEnabled { get; init; }

    /// <summary>
    /// Optional local bind interface name.
    /// If null, bind to any interface.
    /// </summary>
    public string? LocalBindInterface { get; init; }

    /// <summary>
    /// Rate limit: packets per second from client to gateway.
    /// </summary>
    public int ClientToGatewayRateLimit { get; init; } = 200;

    /// <summary>
    /// Rate limit: packets per second from gateway to client.
    /// </summary>
    public int GatewayToClientRateLimit { get; init; } = 1000;

    /// <summary>
    /// Whether to log blocked TX attempts.
    /// </summary>
    public bool LogTxBlocks { get; init; } = true;

    /// <summary>
    /// Timeout for keepalive responses.
    /// </summary>
    public TimeSpan KeepaliveTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Default configuration with allowed FlexRadio runtime port (4991 only).
    /// </summary>
    public static FlexRuntimeConfig Default => new();

    /// <summary>
    /// Check if a port is allowed for FlexRadio runtime.
    /// Only 4991 is permitted.
    /// </summary>
    public bool IsPortAllowed(int port) => AllowedPorts.Contains(port);

    /// <summary>
    /// Enable debug logging for runtime operations.
    /// </summary>
    public bool EnableDebugLogging { get; init; }
}

/// <summary>
/// Port policy validator for FlexRadio runtime traffic.
/// </summary>
public sealed class FlexRuntimePortPolicy
{
    /// <summary>
    /// The limits below are fixed at construction; TxEnabled and the port set are read from this
    /// config on every packet.
    /// </summary>
    private FlexRuntimeConfig _config;
    private readonly TokenBucketRateLimiter _clientToGatewayLimiter;
    private readonly TokenBucketRateLimiter _gatewayToClientLimiter;

    public FlexRuntimePortPolicy(FlexRuntimeConfig config)
    {
        _config = config;
        // Each direction has its own bucket, so heavy radio-to-client traffic cannot use up the
        // client's quota.
        _clientToGatewayLimiter = new TokenBucketRateLimiter(_config.ClientToGatewayRateLimit);
        _gatewayToClientLimiter = new TokenBucketRateLimiter(_config.GatewayToClientRateLimit);
    }

    /// <summary>
    /// Validate a datagram envelope for FlexRadio runtime.
    /// Returns validation result.
    /// </summary>
    public RuntimeValidationResult ValidatePacket(UdpDatagramEnvelope envelope)
    {
        // Check ports
        if (!_config.IsPortAllowed(envelope.DestinationPort))
        {
            return RuntimeValidationResult.Invalid(
                ReasonCodes.FlexRuntime.UnsupportedPort,
                $"Port {envelope.DestinationPort} not allowed");
        }

        // Check size
        if (envelope.Payload.Length > _config.MaxDatagramSize)
        {
            return RuntimeValidationResult.Invalid(
                ReasonCodes.FlexRuntime.PayloadTooLarge,
                $"Payload {envelope.Payload.Length} exceeds max {_config.MaxDatagramSize}");
        }

        // Check rate limits
        var limiter = envelope.Direction == UdpDirection.ClientToGateway
            ? _clientToGatewayLimiter
            : _gatewayToClientLimiter;

        // The rate check comes before the TX check, so a blocked TX packet has still spent a
        // token.
        if (!limiter.TryAcquire())
        {
            return RuntimeValidationResult.Invalid(
                ReasonCodes.FlexRuntime.RateLimited,
                $"Rate limit exceeded for {envelope.Direction}");
        }

        // Check TX policy
        if (!_config.TxEnabled)
        {
            // The TX scan runs only while TX is disabled and applies to both directions.
            if (TxDatagramDetector.IsTxRelated(envelope.Payload))
            {
                // This sets IsTxBlocked and code 6413, which RecordDropped counts under
                // PacketsDroppedTxBlocked.
                return RuntimeValidationResult.TxBlocked(
                    ReasonCodes.FlexRuntime.TxNotAuthorized,
                    "TX-related packet blocked by policy");
            }
        }

        return RuntimeValidationResult.Valid();
    }

    /// <summary>
    /// Reset rate limiting counters for a new session.
    /// </summary>
    public void Reset()
    {
        _clientToGatewayLimiter.Reset();
        _gatewayToClientLimiter.Reset();
    }
}

/// <summary>
/// Validation result for runtime packets.
/// </summary>
public readonly record struct RuntimeValidationResult
{
    /// <summary>
    /// A default instance has IsValid false and ReasonCode 0.
    /// </summary>
    public bool IsValid { get; init; }
    public bool IsTxBlocked { get; init; }
    public int ReasonCode { get; init; }
    public string? Detail { get; init; }

    public static RuntimeValidationResult Valid() => new() { IsValid = true };

    public static RuntimeValidationResult Invalid(int reasonCode, string detail) =>
        new() { IsValid = false, ReasonCode = reasonCode, Detail = detail };

    public static RuntimeValidationResult TxBlocked(int reasonCode, string detail) =>
        new() { IsValid = false, IsTxBlocked = true, ReasonCode = reasonCode, Detail = detail };
}

/// <summary>
/// Detects TX-related commands in FlexRadio UDP 4991 traffic.
/// FlexRadio uses a command format like: "c1 xmit 1" or similar ASCII command format.
/// </summary>
public static class TxDatagramDetector
{
    // Command format is typically ASCII strings like:
    // - "c1 xmit 1" or "c1 transmit 1" - TX control
    // - "c1 mox 1" - MOX control
    // - "c1 ptt 1" - PTT control
    // - "c1 key 1" - Key control

    /// <summary>
    /// Byte patterns that indicate TX-related commands in FlexRadio UDP protocol.
    /// </summary>
    private static readonly byte[][] TxCommandPatterns =
    {
        Encoding.ASCII.GetBytes("xmit 1"),
        Encoding.ASCII.GetBytes("xmit=1"),
        Encoding.ASCII.GetBytes("transmit 1"),
        Encoding.ASCII.GetBytes("transmit=1"),
        Encoding.ASCII.GetBytes("mox 1"),
        Encoding.ASCII.GetBytes("mox=1"),
        Encoding.ASCII.GetBytes("ptt 1"),
        Encoding.ASCII.GetBytes("ptt=1"),
        Encoding.ASCII.GetBytes("key 1"),
        Encoding.ASCII.GetBytes("key=1"),
        Encoding.ASCII.GetBytes("tx 1"),
        Encoding.ASCII.GetBytes("tx=1"),
    };

    /// <summary>
    /// Minimum command prefix that indicates FlexRadio command family.
    /// </summary>
    private static readonly string[] TxCommandPrefixes = { "c" };

    /// <summary>
    /// Check if a payload contains TX-related commands.
    /// This is a byte-literal check for FlexRadio UDP 4991.
    /// </summary>
    public static bool IsTxRelated(ReadOnlySpan<byte> payload)
    {
        // The shortest pattern, "tx 1", is 4 bytes, so shorter payloads cannot match.
        if (payload.Length < 4)
            return false;

        // Check for TX command patterns
        foreach (var pattern in TxCommandPatterns)
        {
            // This is an exact-case substring match anywhere in the payload, so "tx 10" or "ctx 1"
            // also matches "tx 1".
            if (ContainsPattern(payload, pattern))
                return true;
        }

        // Case-insensitive check of the same commands
        if (ContainsTxCommandIgnoreCase(payload))
            return true;

        return false;
    }

    /// <summary>
    /// Get the specific TX command type if detected.
    /// </summary>
    public static string? GetTxCommandType(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 4)
            return null;

        foreach (var pattern in TxCommandPatterns)
        {
            if (ContainsPattern(payload, pattern))
            {
                // Only the exact-case patterns are tried here, so a payload flagged only by the
                // lower-cased pass returns null. The first pattern in list order wins.
                var text = Encoding.ASCII.GetString(pattern);
                // Extract command name (before " 1" or "=1")
                var parts = text.Split(new[] { ' ', '=' }, StringSplitOptions.RemoveEmptyEntries);
                return parts.Length > 0 ? parts[0].ToUpperInvariant() : null;
            }
        }

        return null;
    }

    private static bool ContainsPattern(ReadOnlySpan<byte> data, ReadOnlySpan<byte> pattern)
    {
        if (pattern.Length > data.Length)
            return false;

        // The scan is plain sliding: at most 1472 start positions for each of 12 patterns.
        for (var i = 0; i <= data.Length - pattern.Length; i++)
        {
            if (data.Slice(i, pattern.Length).SequenceEqual(pattern))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Check if the payload, read as lower-cased ASCII text, contains a TX command.
    /// </summary>
    private static bool ContainsTxCommandIgnoreCase(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 3)
            return false;

        // These are heuristic - actual TX state must be verified through separate mechanism
        try
        {
            // Default ASCII decoding puts '?' in place of bytes above 0x7F, so binary payloads are
            // still searched as text.
            var text = Encoding.ASCII.GetString(payload).ToLowerInvariant();
            if (text.Contains("xmit 1") || text.Contains("xmit=1") ||
                text.Contains("transmit 1") || text.Contains("transmit=1") ||
                text.Contains("mox 1") || text.Contains("mox=1") ||
                text.Contains("ptt 1") || text.Contains("ptt=1") ||
                text.Contains("key 1") || text.Contains("key=1") ||
                text.Contains("tx 1") || text.Contains("tx=1"))
            {
                return true;
            }
        }
        catch
        {
            // If we can't decode as ASCII, it's binary data (VITA-49)
        }

        return false;
    }
}

/// <summary>
/// Runtime statistics for FlexRadio UDP 4991 forwarding.
/// </summary>
public sealed class FlexRuntimeStats
{
    private long _packetsForwardedClientToGateway;
    private long _packetsForwardedGatewayToClient;
    private long _bytesForwardedClientToGateway;
    private long _bytesForwardedGatewayToClient;
    private long _packetsDroppedUnsupportedPort;
    private long _packetsDroppedPayloadTooLarge;
    private long _packetsDroppedRateLimited;
    private long _packetsDroppedTxBlocked;
    private long _packetsDroppedSessionNotReady;
    /// <summary>
    /// Time is stored as UTC ticks in a long so Interlocked can update it atomically.
    /// </summary>
    private long _lastActivityTicks;

    public long PacketsForwardedClientToGateway => Interlocked.Read(ref _packetsForwardedClientToGateway);
    public long PacketsForwardedGatewayToClient => Interlocked.Read(ref _packetsForwardedGatewayToClient);
    public long BytesForwardedClientToGateway => Interlocked.Read(ref _bytesForwardedClientToGateway);
    public long BytesForwardedGatewayToClient => Interlocked.Read(ref _bytesForwardedGatewayToClient);
    public long PacketsDroppedUnsupportedPort => Interlocked.Read(ref _packetsDroppedUnsupportedPort);
    public long PacketsDroppedPayloadTooLarge => Interlocked.Read(ref _packetsDroppedPayloadTooLarge);
    public long PacketsDroppedRateLimited => Interlocked.Read(ref _packetsDroppedRateLimited);
    public long PacketsDroppedTxBlocked => Interlocked.Read(ref _packetsDroppedTxBlocked);
    public long PacketsDroppedSessionNotReady => Interlocked.Read(ref _packetsDroppedSessionNotReady);
    /// <summary>
    /// Before any activity the ticks are 0, which gives DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset LastActivity => new DateTimeOffset(Interlocked.Read(ref _lastActivityTicks), TimeSpan.Zero);

    public void RecordForwarded(UdpDirection direction, int payloadSize)
    {
        if (direction == UdpDirection.ClientToGateway)
        {
            Interlocked.Increment(ref _packetsForwardedClientToGateway);
            Interlocked.Add(ref _bytesForwardedClientToGateway, payloadSize);
        }
        else
        {
            Interlocked.Increment(ref _packetsForwardedGatewayToClient);
            Interlocked.Add(ref _bytesForwardedGatewayToClient, payloadSize);
        }
        Interlocked.Exchange(ref _lastActivityTicks, DateTimeOffset.UtcNow.Ticks);
    }

    /// <summary>
    /// Codes 6410–6414 map to drop counters. Any other code only updates LastActivity.
    /// </summary>
    public void RecordDropped(int reasonCode)
    {
        switch (reasonCode)
        {
            case ReasonCodes.FlexRuntime.UnsupportedPort:
                Interlocked.Increment(ref _packetsDroppedUnsupportedPort);
                break;
            case ReasonCodes.FlexRuntime.PayloadTooLarge:
                Interlocked.Increment(ref _packetsDroppedPayloadTooLarge);
                break;
            case ReasonCodes.FlexRuntime.RateLimited:
                Interlocked.Increment(ref _packetsDroppedRateLimited);
                break;
            case ReasonCodes.FlexRuntime.TxNotAuthorized:
                Interlocked.Increment(ref _packetsDroppedTxBlocked);
                break;
            case ReasonCodes.FlexRuntime.SessionNotReady:
                Interlocked.Increment(ref _packetsDroppedSessionNotReady);
                break;
        }
        Interlocked.Exchange(ref _lastActivityTicks, DateTimeOffset.UtcNow.Ticks);
    }

    /// <summary>
    /// Each counter is read separately, so the snapshot may mix values from slightly different
    /// moments.
    /// </summary>
    public FlexRuntimeStatsSnapshot GetSnapshot() => new()
    {
        PacketsForwardedClientToGateway = PacketsForwardedClientToGateway,
        PacketsForwardedGatewayToClient = PacketsForwardedGatewayToClient,
        BytesForwardedClientToGateway = BytesForwardedClientToGateway,
        BytesForwardedGatewayToClient = BytesForwardedGatewayToClient,
        PacketsDroppedUnsupportedPort = PacketsDroppedUnsupportedPort,
        PacketsDroppedPayloadTooLarge = PacketsDroppedPayloadTooLarge,
        PacketsDroppedRateLimited = PacketsDroppedRateLimited,
        PacketsDroppedTxBlocked = PacketsDroppedTxBlocked,
        PacketsDroppedSessionNotReady = PacketsDroppedSessionNotReady,
        LastActivity = LastActivity
    };
}
