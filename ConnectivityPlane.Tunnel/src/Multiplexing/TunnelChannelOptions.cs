namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// Configuration options for a tunnel channel.
/// </summary>
public sealed record TunnelChannelOptions
{
    /// <summary>
    /// Maximum number of received payloads queued before the reader takes them.
    /// </summary>
    public int MaxPendingFrames { get; init; } = 1024;

    /// <summary>
    /// How long delivery waits for queue space before the channel is closed.
    /// </summary>
    public TimeSpan BackpressureTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Flow-control window announced in OPEN.
    /// </summary>
    public uint InitialWindowSize { get; init; } = 65536;
}
