using System.Threading.Channels;
using ConnectivityPlane.SmartSdrCompat.Client;
using ConnectivityPlane.Tunnel.Multiplexing;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Adapter that converts TunnelChannel to ITcpTunnelChannel, for both ends of the tunnel.
/// </summary>
public class TunnelTcpChannelAdapter : ITcpTunnelChannel, IAsyncDisposable
{
    private readonly ITunnelChannel _tunnelChannel;
    private readonly Guid _sessionId;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Unbounded, so the receive loop never waits on a slow reader. Unread messages stay in memory
    /// until they are read or the adapter is disposed.
    /// </summary>
    private readonly Channel<TcpTunnelMessage> _receiveQueue = Channel.CreateUnbounded<TcpTunnelMessage>();
    private readonly ILogger? _logger;
    private Task? _receiveTask;
    private bool _disposed;

    public bool IsConnected => _tunnelChannel.State == ChannelState.Open;

    public TunnelTcpChannelAdapter(ITunnelChannel tunnelChannel, Guid sessionId, ILogger? logger = null)
    {
        _tunnelChannel = tunnelChannel;
        _sessionId = sessionId;
        _logger = logger;

        _logger?.LogInformation("TCP channel adapter created for session {SessionId}, channel ID: {ChannelId}, state: {State}",
            sessionId, tunnelChannel.Id, tunnelChannel.State);

        // Reading starts here, at construction, and runs until disposal cancels it or the tunnel
        // channel stops yielding frames.
        _receiveTask = ReceiveLoopAsync(_cts.Token);
    }

    public async ValueTask SendConnectAsync(Guid connectionId, int port, CancellationToken cancellationToken = default)
    {
        _logger?.LogInformation("Sending TCP connect for connection {ConnectionId}, port {Port}, channel state: {State}",
            connectionId, port, _tunnelChannel.State);

        var msg = TcpTunnelMessage.Connect(connectionId, _sessionId, port);
        await SendMessageAsync(msg, cancellationToken).ConfigureAwait(false);

        _logger?.LogInformation("TCP connect sent successfully for connection {ConnectionId}", connectionId);
    }

    public async ValueTask SendConnectedAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        _logger?.LogInformation("Sending TCP connected confirmation for connection {ConnectionId}", connectionId);

        var msg = TcpTunnelMessage.Connected(connectionId);
        await SendMessageAsync(msg, cancellationToken).ConfigureAwait(false);

        _logger?.LogInformation("TCP connected confirmation sent for connection {ConnectionId}", connectionId);
    }

    public async ValueTask SendDataAsync(Guid connectionId, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        var msg = TcpTunnelMessage.DataMessage(connectionId, data);
        await SendMessageAsync(msg, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask SendDisconnectAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        var msg = TcpTunnelMessage.Disconnected(connectionId);
        await SendMessageAsync(msg, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask SendMessageAsync(TcpTunnelMessage message, CancellationToken cancellationToken)
    {
        // Sends throw InvalidOperationException unless the channel is Open, so nothing is written
        // to a closed channel.
        if (!IsConnected)
        {
            _logger?.LogError("Channel not connected! State: {State}", _tunnelChannel.State);
            throw new InvalidOperationException($"Channel not connected (state: {_tunnelChannel.State})");
        }

        var bytes = message.ToBytes();
        await _tunnelChannel.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null on cancellation, and also once the queue is completed and drained. Callers
    /// should treat null as end of stream.
    /// </summary>
    public async ValueTask<TcpTunnelMessage?> ReceiveAsync(CancellationToken cancellationToken = default)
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
            return null;
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var frame in _tunnelChannel.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // A frame that fails to parse is logged and dropped, and the loop keeps reading.
                if (TcpTunnelMessage.TryParse(frame.Span, out var parsedMsg) && parsedMsg is not null)
                {
                    // Only control messages are logged, since data frames would add one log entry
                    // per payload.
                    if (parsedMsg.Type != TcpTunnelMessageType.Data)
                    {
                        _logger?.LogInformation("Received TCP {Type} for connection {ConnectionId}, reason={ReasonCode}",
                            parsedMsg.Type, parsedMsg.ConnectionId, parsedMsg.ReasonCode);
                    }

                    await _receiveQueue.Writer.WriteAsync(parsedMsg, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    _logger?.LogWarning("Failed to parse TCP tunnel message, {Bytes} bytes", frame.Length);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown
        }
        catch (Exception ex)
        {
            // Any other error is logged and ends the loop.
            _logger?.LogError(ex, "Error in TCP receive loop");
        }
        finally
        {
            // Completing the writer in finally makes pending and later ReceiveAsync calls return
            // null instead of waiting forever.
            _receiveQueue.Writer.Complete();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Repeat calls return at once.
        if (_disposed) return;
        _disposed = true;

        await _cts.CancelAsync();

        if (_receiveTask != null)
        {
            try
            {
                // The token source is disposed only after the loop that uses its token has
                // finished.
                await _receiveTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected
            }
        }

        // TryComplete, because the loop's finally has normally completed the writer already.
        _receiveQueue.Writer.TryComplete();
        _cts.Dispose();

        // The adapter owns the tunnel channel and disposes it last.
        await _tunnelChannel.DisposeAsync();
    }
}
