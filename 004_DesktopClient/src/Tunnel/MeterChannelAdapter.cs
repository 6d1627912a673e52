using System.Threading.Channels;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Tunnel;

/// <summary>
/// Adapter that wraps ITunnelChannel for meter streaming.
/// </summary>
public sealed class MeterChannelAdapter : IMeterChannel, IAsyncDisposable
{
    private readonly ITunnelChannel _tunnelChannel;
    private readonly ILogger<MeterChannelAdapter>? _logger;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// No capacity limit, so the receive loop is never held back by a slow consumer.
    /// </summary>
    private readonly Channel<UdpDatagramEnvelope> _receiveQueue = Channel.CreateUnbounded<UdpDatagramEnvelope>();
    private Task? _receiveTask;
    private bool _disposed;

    public bool IsConnected => _tunnelChannel.State == ChannelState.Open;

    public MeterChannelAdapter(ITunnelChannel tunnelChannel, ILogger<MeterChannelAdapter>? logger = null)
    {
        _tunnelChannel = tunnelChannel;
        _logger = logger;
        // Started at construction; meter packets received before the first read wait in the queue.
        _receiveTask = ReceiveLoopAsync(_cts.Token);
    }

    public async ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default)
    {
        // Only an Open tunnel channel accepts writes; any other state fails here.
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
            // Reached after the writer is completed and the queue is empty; returns null as end of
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
                // Unparseable packets are logged and dropped; later packets are still read.
                if (UdpDatagramEnvelope.TryParse(data.Span, out var envelope) && envelope is not null)
                {
                    await _receiveQueue.Writer.WriteAsync(envelope, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    _logger?.LogWarning("Failed to parse meter envelope, {Bytes} bytes", data.Length);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on cancellation
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in meter receive loop");
        }
        finally
        {
            // Ensures pending ReceiveAsync calls end instead of waiting forever.
            _receiveQueue.Writer.Complete();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        _disposed = true;
        // The loop must finish before the token source and tunnel channel it uses are disposed.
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

        // The loop's finally has completed the writer, so Complete would throw.
        _receiveQueue.Writer.TryComplete();
        _cts.Dispose();
        await _tunnelChannel.DisposeAsync();
    }
}
