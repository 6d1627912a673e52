namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// Multiplexer over a single tunnel session.
/// </summary>
public interface ITunnelMultiplexer : IAsyncDisposable
{
    /// <summary>
    /// The underlying session.
    /// </summary>
    TunnelSession Session { get; }
    
    /// <summary>
    /// Whether the multiplexer is running.
    /// </summary>
    bool IsRunning { get; }
    
    /// <summary>
    /// Opens a new channel.
    /// </summary>
    ValueTask<ITunnelChannel> OpenChannelAsync(
        ChannelType type, 
        ChannelId? preferredId = null, 
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Accepts a channel from the peer.
    /// </summary>
    ValueTask<ITunnelChannel> AcceptChannelAsync(ChannelType type, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Accepts all incoming channels.
    /// </summary>
    IAsyncEnumerable<ITunnelChannel> AcceptChannelsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets a channel by ID.
    /// </summary>
    ITunnelChannel? GetChannel(ChannelId id);
    
    /// <summary>
    /// Fired when the multiplexer fails or closes.
    /// The int parameter indicates the close reason code.
    /// </summary>
    event Action<int>? Closed;
}
