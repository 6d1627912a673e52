using System.Threading.Channels;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Tunnel;

/// <summary>
/// Adapter that wraps ITunnelChannel for FFT streaming.
/// </summary>
public sealed class FFTChannelAdapter : IFFTChannel, IAsyncDisposable
{
    private readonly ITunnelChannel _tunnelChannel;
    private readonly ILogger<FFTChannelAdapter>? _logger;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Unbounded: writes never wait on the reader, and unread envelopes accumulate without limit.
    /// </summary>
    private readonly Channel<UdpDatagramEnvelope> _receiveQueue = Channel.CreateUnbounded<UdpDatagramEnvelope>();
    private Task? _receiveTask;
    private bool _disposed;

    public bool IsConnected => _tunnelChannel.State == ChannelState.Open;

    public FFTChannelAdapter(ITunnelChannel tunnelChannel, ILogger<FFTChannelAdapter>? logger = null)
    {
        _tunnelChannel = tunnelChannel;
        _logger = logger;
        // The loop runs from construction on, so data arriving before any ReceiveAsync call is
        // queued.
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
            // Cancellation and end of stream both yield null; callers cannot tell them apart.
            return null;
        }
        catch (ChannelClosedException)
        {
            // Thrown only after the loop completes the writer and every queued envelope is read.
            return null;
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var data in _tunnelChannel.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // A bad packet is logged and skipped without ending the loop.
                if (UdpDatagramEnvelope.TryParse(data.Span, out var envelope) && envelope is not null)
                {
                    await _receiveQueue.Writer.WriteAsync(envelope, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    _logger?.LogWarning("Failed to parse FFT envelope, {Bytes} bytes", data.Length);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on cancellation
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in FFT receive loop");
        }
        finally
        {
            // Runs on normal end, cancellation and error alike, so readers always get released.
            _receiveQueue.Writer.Complete();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Cancel, then await the loop, so it stops using the token and tunnel channel before both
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

        // TryComplete because the writer is normally completed already.
        _receiveQueue.Writer.TryComplete();
        _cts.Dispose();
        await _tunnelChannel.DisposeAsync();
    }
}
