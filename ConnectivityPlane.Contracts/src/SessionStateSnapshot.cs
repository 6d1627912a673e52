namespace ConnectivityPlane.Contracts;

/// <summary>
/// State portion of a diagnostics snapshot.
/// </summary>
public sealed class SessionStateSnapshot
{
    /// <summary>
    /// Current connection status.
    /// </summary>
    public bool IsConnected { get; init; }

    /// <summary>
    /// Indicates if a lease is held.
    /// </summary>
    public bool LeaseActive { get; init; }

    /// <summary>
    /// Time remaining on the lease.
    /// </summary>
    public TimeSpan? LeaseTimeRemaining { get; init; }

    /// <summary>
    /// Current path type (QUIC, WebRTC, etc.).
    /// </summary>
    public string PathType { get; init; }

    /// <summary>
    /// Path migration count.
    /// </summary>
    public int PathMigrationCount { get; init; }

    /// <summary>
    /// Re-attach eligibility status.
    /// </summary>
    public bool ReattachAllowed { get; init; }

    /// <summary>
    /// Overall capability state.
    /// </summary>
    public CapabilityState OverallCapability { get; init; }
}

/// <summary>
/// Per-channel diagnostics.
/// </summary>
public sealed class ChannelDiagnostics
{
    /// <summary>
    /// Channel identifier.
    /// </summary>
    public ushort ChannelId { get; init; }

    /// <summary>
    /// Channel type (control, rx_audio, tx_audio, etc.).
    /// </summary>
    public string ChannelType { get; init; } = string.Empty;

    /// <summary>
    /// Current channel state (opening, open, closed, error).
    /// </summary>
    public string State { get; init; } = string.Empty;

    /// <summary>
    /// Packets sent on this channel.
    /// </summary>
    public long PacketsSent { get; init; }

    /// <summary>
    /// Packets received on this channel.
    /// </summary>
    public long PacketsReceived { get; init; }

    /// <summary>
    /// Bytes sent on this channel.
    /// </summary>
    public long BytesSent { get; init; }

    /// <summary>
    /// Bytes received on this channel.
    /// </summary>
    public long BytesReceived { get; init; }

    /// <summary>
    /// Packets dropped on this channel.
    /// </summary>
    public long PacketsDropped { get; init; }

    /// <summary>
    /// Timestamp of the last activity on this channel.
    /// </summary>
    public DateTimeOffset? LastActivity { get; init; }

    /// <summary>
    /// Whether this channel is currently in backpressure.
    /// </summary>
    public bool Backpressured { get; init; }
}
