using ConnectivityPlane.Contracts;

namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// Represents a logical channel within the multiplexed tunnel.
/// </summary>
public interface ITunnelChannel : IAsyncDisposable
{
    /// <summary>
    /// Channel ID assigned by the tunnel.
    /// </summary>
    ChannelId Id { get; }
    
    /// <summary>
    /// Channel type.
    /// </summary>
    ChannelType Type { get; }
    
    /// <summary>
    /// Current channel state.
    /// </summary>
    ChannelState State { get; }

    /// <summary>
    /// Close reason code of the channel.
    /// </summary>
    int CloseReasonCode { get; }
    
    /// <summary>
    /// Writes data to the channel.
    /// </summary>
    ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Reads all data from the channel as an async enumerable.
    /// </summary>
    IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Closes the channel.
    /// </summary>
    ValueTask CloseAsync(int reasonCode = ReasonCodes.Close.NormalClose, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Fired when the channel is closed (locally or remotely).
    /// The int parameter indicates the close reason code.
    /// </summary>
    event Action<int>? Closed;
}
