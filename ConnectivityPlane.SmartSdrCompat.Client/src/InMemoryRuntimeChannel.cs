/*
 * Replaces the runtime tunnel with two independent unbounded queues: SendAsync writes into one
 * that SentEnvelopes reads, and ReceiveAsync reads from one filled through InjectReceived, so the
 * two flows can be driven and checked separately.
 */
using ConnectivityPlane.Contracts;
using System.Threading.Channels;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// In-memory implementation of IRuntimeChannel for testing.
/// </summary>
public sealed class InMemoryRuntimeChannel : IRuntimeChannel
{
    /// <summary>
    /// With no capacity limit, WriteAsync completes without waiting for anyone to read.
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
        // Setting IsConnected false makes SendAsync throw, but ReceiveAsync is unaffected.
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
            // Cancellation is turned into null, which ClientRuntimeBridge's tunnel loop takes as
            // its cue to stop.
            return null;
        }
    }

    /// <summary>
    /// Closes both queues; pending envelopes can still be read, then ReadAsync throws.
    /// </summary>
    public void Complete()
    {
        _sendChannel.Writer.Complete();
        _receiveChannel.Writer.Complete();
    }
}
