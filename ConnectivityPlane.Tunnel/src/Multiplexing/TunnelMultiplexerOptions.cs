using System.Threading.Channels;

namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// Configuration options for the tunnel multiplexer.
/// </summary>
public sealed record TunnelMultiplexerOptions
{
    /// <summary>
    /// Maximum number of concurrent channels.
    /// </summary>
    public int MaxChannels { get; init; } = 256;

    /// <summary>
    /// Timeout for channel open (waiting for OPEN-ACK).
    /// </summary>
    public TimeSpan OpenTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Retry interval for channel open.
    /// </summary>
    public TimeSpan OpenRetryInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Channel options to use for new channels.
    /// </summary>
    public TunnelChannelOptions ChannelOptions { get; init; } = new();

    /// <summary>
    /// Keepalive interval. Zero to disable.
    /// </summary>
    public TimeSpan KeepaliveInterval { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Maximum missed keepalive responses before considering connection dead.
    /// </summary>
    public int MaxMissedKeepalives { get; init; } = 3;

    /// <summary>
    /// Whether to enable LZ4 compression for data frames.
    /// </summary>
    public bool EnableCompression { get; init; } = true;
}
