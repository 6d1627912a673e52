using System.Threading.Channels;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Tunnel;

/// <summary>
/// Adapter that wraps ITunnelChannel for waterfall streaming.
/// </summary>
public sealed class WaterfallChannelAdapter : IWaterfallChannel, IAsyncDisposable
{
    private readonly ITunnelChannel _tunnelChannel;
    private readonly ILogger<WaterfallChannelAdapter>? _logger;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Unbounded, so the loop never waits on a slow reader and unread envelopes pile up.
    /// </summary>
    private readonly Channel<UdpDatagramEnvelope> _receiveQueue = Channel.CreateUnbounded<UdpDatagramEnvelope>();
    private Task? _receiveTask;
    private bool _disposed;

    public bool IsConnected => _tunnelChannel.State == ChannelState.Open;

    public WaterfallChannelAdapter(ITunnelChannel tunnelChannel, ILogger<WaterfallChannelAdapter>? logger = null)
    {
        _tunnelChannel = tunnelChannel;
        _logger = logger;
        // Reading starts here, so envelopes that arrive before the first ReceiveAsync are
        // buffered, not lost.
        _receiveTask = ReceiveLoopAsync(_cts.Token);
    }

    public async ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default)
    {
        if (!IsConnected)
            throw new InvalidOperationException("Channel not connected");

        var data = envelope.ToBytes();
        await _tunnelChannel.WriteAsync(data, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<UdpDatagramEnvelope?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _receiveQueue.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (ChannelClosedException)
        {
            // Thrown once the writer is completed and the queue drained, so null also marks end of
            // stream.
            return null;
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var data in _tunnelChannel.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Malformed packets are logged and dropped; reading continues.
                if (UdpDatagramEnvelope.TryParse(data.Span, out var envelope) && envelope is not null)
                {
                    await _receiveQueue.Writer.WriteAsync(envelope, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    _logger?.LogWarning("Failed to parse waterfall envelope, {Bytes} bytes", data.Length);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on cancellation
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in waterfall receive loop");
        }
        finally
        {
            // Completing on every exit lets waiting readers return null instead of blocking.
            _receiveQueue.Writer.Complete();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Cancel first so the loop exits; it must end before the token source and tunnel channel
        // are disposed.
        await _cts.CancelAsync();

        if (_receiveTask is not null)
        {
            try
            {
                await _receiveTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // The loop's finally has already completed the writer, so Complete would throw here.
        _receiveQueue.Writer.TryComplete();
        _cts.Dispose();
        await _tunnelChannel.DisposeAsync();
    }
}
