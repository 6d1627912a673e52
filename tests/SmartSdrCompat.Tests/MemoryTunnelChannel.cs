/*
 * Provides paired in-memory ITunnelChannel ends for tests. CreatePair links two instances so that
 * WriteAsync on one end copies the bytes into the other end's unbounded inbound queue, and
 * ReadAllAsync on an end drains its own queue. CloseAsync completes only the closing end's inbound
 * queue and raises Closed with the reason code.
 */
using System.Threading.Channels;
using ConnectivityPlane.Tunnel.Multiplexing;

namespace SmartSdrCompat.Tests;

/// <summary>
/// One end of an in-memory tunnel channel: what it writes, its peer reads.
/// </summary>
internal sealed class MemoryTunnelChannel(ChannelType type) : ITunnelChannel
{
    private readonly Channel<ReadOnlyMemory<byte>> _inbound = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
    /// <summary>
    /// Set only by CreatePair, which points each end at the other.
    /// </summary>
    private MemoryTunnelChannel? _peer;

    public static (MemoryTunnelChannel Client, MemoryTunnelChannel Gateway) CreatePair(ChannelType type)
    {
        var client = new MemoryTunnelChannel(type);
        var gateway = new MemoryTunnelChannel(type);
        (client._peer, gateway._peer) = (gateway, client);
        return (client, gateway);
    }

    /// <summary>
    /// Derived from the channel type alone, so both ends of a pair report the same id.
    /// </summary>
    public ChannelId Id => new((ushort)type);
    public ChannelType Type => type;
    public ChannelState State { get; private set; } = ChannelState.Open;
    public int CloseReasonCode => 0;
    public event Action<int>? Closed;

    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default) =>
        _peer!._inbound.Writer.WriteAsync(data.ToArray(), cancellationToken);

    public IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(CancellationToken cancellationToken = default) =>
        _inbound.Reader.ReadAllAsync(cancellationToken);

    public ValueTask CloseAsync(int reasonCode = 6200, CancellationToken cancellationToken = default)
    {
        State = ChannelState.Closed;
        // Completing the writer lets ReadAllAsync on this end finish after the items already
        // queued are read.
        _inbound.Writer.TryComplete();
        Closed?.Invoke(reasonCode);
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync() => CloseAsync();
}
