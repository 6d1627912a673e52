/*
 * Replaces the discovery tunnel with two separate unbounded in-process queues: envelopes passed to
 * SendAsync can be read back from SentEnvelopes, and envelopes written to InjectReceived come out
 * of ReceiveAsync, never looping between the two.
 */
using ConnectivityPlane.Contracts;
using System.Threading.Channels;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// In-memory implementation of IDiscoveryChannel for testing.
/// </summary>
public sealed class InMemoryDiscoveryChannel : IDiscoveryChannel
{
    /// <summary>
    /// Unbounded, so writes never wait for a reader and envelopes accumulate until read.
    /// </summary>
    private readonly Channel<UdpDatagramEnvelope> _sendChannel = Channel.CreateUnbounded<UdpDatagramEnvelope>();
    private readonly Channel<UdpDatagramEnvelope> _receiveChannel = Channel.CreateUnbounded<UdpDatagramEnvelope>();
    
    public bool IsConnected { get; set; } = true;

    /// <summary>
    /// Gets a reader for envelopes sent through this channel.
    /// </summary>
    public ChannelReader<UdpDatagramEnvelope> SentEnvelopes => _sendChannel.Reader;

    /// <summary>
    /// Gets a writer for injecting received envelopes.
    /// </summary>
    public ChannelWriter<UdpDatagramEnvelope> InjectReceived => _receiveChannel.Writer;

    public async ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default)
    {
        // Only sending checks this flag; receiving still works when it is false.
        if (!IsConnected)
            throw new InvalidOperationException("Channel not connected");
        
        await _sendChannel.Writer.WriteAsync(envelope, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<UdpDatagramEnvelope?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _receiveChannel.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A null result makes ClientDiscoveryBridge's tunnel loop exit.
            return null;
        }
    }

    /// <summary>
    /// Afterwards writes throw, and ReadAsync throws ChannelClosedException once drained instead of
    /// returning null.
    /// </summary>
    public void Complete()
    {
        _sendChannel.Writer.Complete();
        _receiveChannel.Writer.Complete();
    }
}
