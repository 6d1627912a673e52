using System.Collections.Immutable;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// FlexTcp relay configuration.
/// Disabled by default per session policy. When enabled, allows TCP passthrough
/// for SmartLink and raw flex-protocol processing.
/// Default ports: TCP 4991 (control) / 4992 (bin_data).
/// </summary>
public sealed class FlexTcpConfig
{
    /// <summary>Whether FlexTcp relay is enabled for this session.</summary>
    public bool Enabled { get; init; }

    /// <summary>Allowed ports for TCP passthrough. Empty = deny all.</summary>
    public IReadOnlySet<int> AllowedPorts { get; init; } = new HashSet<int> { 4991, 4992 };

    /// <summary>Maximum concurrent TCP connections per session.</summary>
    public int MaxConcurrentConnections { get; init; } = 4;

    /// <summary>Maximum bytes per connection per session. 0 = unlimited.</summary>
    public long MaxBytesPerConnection { get; init; } = 10 * 1024 * 1024; // 10 MB

    /// <summary>Maximum total bytes across all connections per session. 0 = unlimited.</summary>
    public long MaxBytesPerSession { get; init; } = 100 * 1024 * 1024; // 100 MB

    /// <summary>Idle timeout before connection is closed.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Connection timeout for initial TCP handshake.</summary>
    public TimeSpan ConnectionTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Whether to require lease to be active before opening connections.</summary>
    public bool RequireLeaseActive { get; init; } = true;
}

/// <summary>
/// TCP passthrough policy for a session.
/// Explicit grant model — disabled by default.
/// </summary>
public sealed class TcpPassthroughPolicy
{
    /// <summary>
    /// A version 7 Guid is time-ordered, so policy ids sort by creation time.
    /// </summary>
    public Guid PolicyId { get; init; } = Guid.CreateVersion7();
    public required Guid SessionId { get; init; }

    /// <summary>Whether TCP passthrough is allowed.</summary>
    public required bool Allowed { get; init; }

    /// <summary>Allowed destination ports. Null = use session-level allow-list.</summary>
    public IReadOnlySet<int>? AllowedPorts { get; init; }

    /// <summary>Maximum concurrent connections. Null = use session-level limit.</summary>
    public int? MaxConnections { get; init; }

    /// <summary>Maximum bytes per connection. Null = use session-level limit.</summary>
    public long? MaxBytes { get; init; }

    /// <summary>Policy valid from (UTC).</summary>
    public DateTimeOffset ValidFrom { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Policy valid until (UTC).</summary>
    public DateTimeOffset ValidUntil { get; init; } = DateTimeOffset.UtcNow.AddHours(24);

    /// <summary>Whether this policy is currently valid.</summary>
    public bool IsValid
    {
        // Re-evaluated against the current time on each read, so a policy can turn invalid between
        // two checks.
        get
        {
            var now = DateTimeOffset.UtcNow;
            // ValidFrom is inclusive and ValidUntil exclusive.
            return Allowed && now >= ValidFrom && now < ValidUntil;
        }
    }

    /// <summary>Check if a port is allowed by this policy.</summary>
    public bool IsPortAllowed(int port) => IsValid && (AllowedPorts?.Contains(port) ?? true);

    /// <summary>Create a denied policy for a session.</summary>
    public static TcpPassthroughPolicy Denied(Guid sessionId) => new()
    {
        SessionId = sessionId,
        Allowed = false
    };

    /// <summary>Create a default allowed policy for a session (FlexTcp relay).</summary>
    public static TcpPassthroughPolicy DefaultAllowed(Guid sessionId) => new()
    {
        SessionId = sessionId,
        Allowed = true,
        AllowedPorts = new HashSet<int> { 4991, 4992 }
    };
}

/// <summary>
/// TCP relay connection result.
/// </summary>
public sealed class TcpConnectionResult
{
    /// <summary>Whether the connection was accepted.</summary>
    public required bool Accepted { get; init; }

    /// <summary>Connection ID for accepted connections.</summary>
    public Guid? ConnectionId { get; init; }

    /// <summary>Rejection reason code.</summary>
    public int ReasonCode { get; init; }

    /// <summary>Human-readable message.</summary>
    public string UserMessage { get; init; } = string.Empty;

    /// <summary>Success result.</summary>
    public static TcpConnectionResult Success(Guid connectionId) => new()
    {
        Accepted = true,
        ConnectionId = connectionId,
        ReasonCode = 0,
        UserMessage = "Connection accepted"
    };

    /// <summary>Rejected result.</summary>
    public static TcpConnectionResult Rejected(int reasonCode, string message) => new()
    {
        Accepted = false,
        ReasonCode = reasonCode,
        UserMessage = message
    };
}
