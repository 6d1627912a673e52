using System.Threading.Channels;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.SmartSdrCompat.Client;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Adapter that converts a TunnelChannel to the envelope channels of the Flex bridges
/// (discovery, runtime, audio RX, waterfall, FFT, meter, TX). Both ends of the tunnel use it.
/// </summary>
public class TunnelEnvelopeChannelAdapter :
    IDiscoveryChannel, IRuntimeChannel, IAudioRxChannel, IWaterfallChannel, IFFTChannel, IMeterChannel, ITxChannel,
    IAsyncDisposable
{
    private readonly ITunnelChannel _tunnelChannel;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Unbounded, so the loop never blocks on the reader. Datagrams pile up in memory if
    /// ReceiveAsync is not called.
    /// </summary>
    private readonly Channel<UdpDatagramEnvelope> _receiveQueue = Channel.CreateUnbounded<UdpDatagramEnvelope>();
    private readonly ILogger? _logger;
    private Task? _receiveTask;
    private bool _disposed;

    public bool IsConnected => _tunnelChannel.State == ChannelState.Open;

    public TunnelEnvelopeChannelAdapter(ITunnelChannel tunnelChannel, ILogger? logger = null)
    {
        _tunnelChannel = tunnelChannel;
        _logger = logger;

        // Reading begins at construction and continues until disposal or the end of the tunnel
        // channel's frames.
        _receiveTask = ReceiveLoopAsync(_cts.Token);
    }

    public async ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default)
    {
        if (!IsConnected)
            throw new InvalidOperationException("Channel not connected");

        var bytes = envelope.ToBytes();
        await _tunnelChannel.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null means either cancellation or a completed, empty queue.
    /// </summary>
    public async ValueTask<UdpDatagramEnvelope?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return OnReceived(await _receiveQueue.Reader.ReadAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (ChannelClosedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Applied to each envelope as it is handed to the reader; returns it unchanged.
    /// </summary>
    protected virtual UdpDatagramEnvelope OnReceived(UdpDatagramEnvelope envelope) => envelope;

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var frame in _tunnelChannel.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Unparsable frames are logged and skipped without stopping the loop.
                if (UdpDatagramEnvelope.TryParse(frame.Span, out var envelope) && envelope is not null)
                {
                    await _receiveQueue.Writer.WriteAsync(envelope, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    _logger?.LogWarning("Failed to parse {Type} envelope, {Bytes} bytes", _tunnelChannel.Type, frame.Length);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in {Type} receive loop", _tunnelChannel.Type);
        }
        finally
        {
            // Completing here, even after an error, lets waiting readers return null.
            _receiveQueue.Writer.Complete();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        await _cts.CancelAsync();

        if (_receiveTask != null)
        {
            try
            {
                // The token source is disposed only after this loop has ended.
                await _receiveTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected
            }
        }

        _receiveQueue.Writer.TryComplete();
        _cts.Dispose();

        // The adapter owns the tunnel channel, so it is disposed last, after the queue is closed.
        await _tunnelChannel.DisposeAsync();
    }
}
