/*
 * A multiplexed channel that sends outbound data as sequenced Data frames through the shared
 * multiplexer, one write at a time, and queues inbound payloads handed in by DeliverAsync in a
 * bounded in-memory channel that ReadAllAsync drains. Peer Close, CloseAck and Reset frames, local
 * CloseAsync and DisposeAsync all end in CloseInternalAsync. That method marks the channel Closed,
 * completes the inbound queue, removes the channel from the multiplexer and raises Closed.
 * WriteAsync throws until SetOpen has set the state to Open.
 */
using System.Threading.Channels;
using ConnectivityPlane.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// Represents a logical channel within the tunnel multiplex.
/// Provides bidirectional stream communication with backpressure handling.
/// </summary>
internal sealed class TunnelChannel : ITunnelChannel
{
    private readonly TunnelMultiplexer _multiplexer;
    private readonly TunnelChannelOptions _options;
    /// <summary>
    /// Bounded to MaxPendingFrames in Wait mode, so TryWrite returns false when the queue is full;
    /// DeliverAsync treats that as backpressure.
    /// </summary>
    private readonly Channel<ReadOnlyMemory<byte>> _inboundChannel;
    private readonly ILogger? _logger;
    /// <summary>
    /// Keeps sequence assignment and the send together, so concurrent writers send Data frames in
    /// the order their sequence numbers were taken.
    /// </summary>
    private readonly SemaphoreSlim _sendSemaphore = new(1, 1);

    private ChannelState _state;
    /// <summary>
    /// Starts at 0, so the first sequence handed out is 1. Data, Close and CloseAck frames all draw
    /// from this one counter.
    /// </summary>
    private uint _sendSequence;
    private uint _receiveSequence;
    private int _closeReasonCode;
    /// <summary>
    /// Used only to thin out the debug logging in DeliverAsync.
    /// </summary>
    private long _dataFramesDelivered;

    /// <inheritdoc />
    public ChannelId Id { get; }

    /// <inheritdoc />
    public ChannelType Type { get; }

    /// <inheritdoc />
    public ChannelState State => _state;

    /// <inheritdoc />
    public int CloseReasonCode => _closeReasonCode;

    /// <inheritdoc />
    public event Action<int>? Closed;

    internal TunnelChannel(
        ChannelId id,
        ChannelType type,
        TunnelMultiplexer multiplexer,
        TunnelChannelOptions? options = null,
        ILogger? logger = null)
    {
        Id = id;
        Type = type;
        _multiplexer = multiplexer;
        _options = options ?? new TunnelChannelOptions();
        _logger = logger;

        _inboundChannel = Channel.CreateBounded<ReadOnlyMemory<byte>>(new BoundedChannelOptions(_options.MaxPendingFrames)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false, // Multiple consumers can read
            SingleWriter = true
        });

        _logger?.LogDebug("TunnelChannel {ChannelId} created, type {Type}", id, type);
    }

    internal void SetOpen()
    {
        _state = ChannelState.Open;
    }

    /// <summary>
    /// Interlocked.Increment returns the new value and wraps from uint.MaxValue to 0.
    /// </summary>
    internal uint GetNextSendSequence() => Interlocked.Increment(ref _sendSequence);

    internal async ValueTask DeliverAsync(MuxFrame frame, CancellationToken cancellationToken = default)
    {
        // Every frame type is ignored once Closed, including a late CloseAck.
        if (_state == ChannelState.Closed)
        {
            _logger?.LogWarning("DeliverAsync: channel {ChannelId} is closed, dropping frame", Id);
            return;
        }

        switch (frame.Header.FrameType)
        {
            case MuxFrameType.Data:
                _dataFramesDelivered++;
                // Logs data frames 1, 2 and 3, then every thousandth (1000, 2000, …).
                if (_dataFramesDelivered <= 3 || _dataFramesDelivered % 1000 == 0)
                {
                    _logger?.LogDebug("DeliverAsync: channel {ChannelId} received data frame #{Count}, {Bytes} bytes, state={State}",
                        Id, _dataFramesDelivered, frame.Payload.Length, _state);
                }

                // Write data to channel, handling backpressure
                if (!_inboundChannel.Writer.TryWrite(frame.Payload))
                {
                    _logger?.LogDebug("DeliverAsync: channel {ChannelId} backpressure, waiting to write", Id);
                    // Backpressure: wait for space with timeout
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // The linked source fires on either the backpressure timeout or the caller's
                    // token. The exception filter below tells the two apart: caller cancellation
                    // propagates, while a timeout closes the channel.
                    cts.CancelAfter(_options.BackpressureTimeout);

                    try
                    {
                        await _inboundChannel.Writer.WriteAsync(frame.Payload, cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        _logger?.LogError("DeliverAsync: channel {ChannelId} backpressure timeout", Id);
                        // Timeout - close channel with error
                        await CloseInternalAsync(ReasonCodes.Backpressure.TimeoutExceeded).ConfigureAwait(false);
                    }
                    catch (ChannelClosedException)
                    {
                        // Closed locally while waiting: the frame is dropped like any frame
                        // arriving after close.
                    }
                }

                // Recorded even when the payload was dropped by a timeout or a local close.
                _receiveSequence = frame.Header.Sequence;
                break;

            case MuxFrameType.Close:
                // Setting Closing first makes a concurrent CloseAsync return early instead of
                // sending its own Close. The finally block closes the channel even if the CloseAck
                // send throws, and that exception still propagates to the caller.
                _closeReasonCode = frame.ParseReasonCode();
                _state = ChannelState.Closing;

                // The channel closes even when the CLOSE-ACK cannot be sent because the tunnel
                // has just ended; CloseAsync would otherwise leave it Closing for good.
                try
                {
                    await _multiplexer.SendFrameAsync(
                        MuxFrame.CreateCloseAck(Id, GetNextSendSequence()),
                        cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    await CloseInternalAsync(_closeReasonCode).ConfigureAwait(false);
                }
                break;

            case MuxFrameType.CloseAck:
                // Answers the Close sent by CloseAsync. Reusing the stored reason code keeps the
                // one CloseAsync set, and the Closed state ends its polling loop.
                await CloseInternalAsync(_closeReasonCode).ConfigureAwait(false);
                break;

            case MuxFrameType.Reset:
                // Reset closes at once with the peer's reason code and sends no acknowledgement.
                _closeReasonCode = frame.ParseReasonCode();
                await CloseInternalAsync(_closeReasonCode).ConfigureAwait(false);
                break;

            case MuxFrameType.Ack:
                // Ack needs no action, and frame types not listed fall through the switch
                // silently.
                break;
        }
    }

    /// <inheritdoc />
    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        // Checked once so the three debug calls below skip argument formatting when debug logging
        // is off.
        var isDebug = _logger?.IsEnabled(LogLevel.Debug) ?? false;

        if (isDebug)
        {
            _logger!.LogDebug("WriteAsync: channel {ChannelId} writing {Bytes} bytes, state={State}", Id, data.Length, _state);
        }

        // Any state but Open, including Closing, rejects the write.
        if (_state != ChannelState.Open)
        {
            _logger?.LogError("WriteAsync: channel {ChannelId} not open! State: {State}", Id, _state);
            throw new InvalidOperationException($"Channel not open: {_state}");
        }

        await _sendSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var seq = GetNextSendSequence();
            var frame = MuxFrame.CreateData(Id, seq, data);
            if (isDebug)
            {
                _logger!.LogDebug("WriteAsync: channel {ChannelId} sending Data frame, seq={Seq}, {Bytes} bytes payload", Id, seq, data.Length);
            }

            await _multiplexer.SendFrameAsync(frame, cancellationToken).ConfigureAwait(false);

            if (isDebug)
            {
                _logger!.LogDebug("WriteAsync: channel {ChannelId} Data frame sent successfully", Id);
            }
        }
        catch (Exception ex)
        {
            // Logged and rethrown; the finally block still releases the semaphore.
            _logger?.LogError(ex, "WriteAsync: channel {ChannelId} failed to send Data frame", Id);
            throw;
        }
        finally
        {
            _sendSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // With SingleReader false, each payload goes to exactly one of the concurrent enumerators.
        // Enumeration ends after CloseInternalAsync completes the writer and the queued payloads
        // are drained.
        await foreach (var data in _inboundChannel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return data;
        }
    }

    /// <inheritdoc />
    public async ValueTask CloseAsync(int reasonCode = ReasonCodes.Close.NormalClose, CancellationToken cancellationToken = default)
    {
        // A repeated close, or a close after a peer Close has started, returns without sending
        // anything.
        if (_state == ChannelState.Closed || _state == ChannelState.Closing)
        {
            return;
        }

        _state = ChannelState.Closing;
        _closeReasonCode = reasonCode;

        try
        {
            // Send CLOSE frame
            var closeFrame = MuxFrame.CreateClose(Id, GetNextSendSequence(), reasonCode);
            await _multiplexer.SendFrameAsync(closeFrame, cancellationToken).ConfigureAwait(false);

            // Wait for CLOSE-ACK (with timeout)
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 5-second wait is fixed and does not come from the options.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));

            // Polls every 10 ms until DeliverAsync sees CLOSE-ACK and sets Closed, giving up after
            // 5 seconds, on caller cancellation, or once the multiplexer's receive loop has
            // stopped, since no CLOSE-ACK can be delivered then.
            while (_state == ChannelState.Closing && _multiplexer.IsRunning && !timeoutCts.Token.IsCancellationRequested)
            {
                // Task.Delay throws OperationCanceledException on timeout or caller cancellation.
                // The catch below swallows it, so cancelling a close still closes the channel
                // rather than failing.
                await Task.Delay(10, timeoutCts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Timeout waiting for CLOSE-ACK, proceed with cleanup
        }
        finally
        {
            // Runs on every path, including a failed Close send. If the CloseAck already arrived,
            // the channel is Closed and this is a no-op.
            await CloseInternalAsync(reasonCode).ConfigureAwait(false);
        }
    }

    private ValueTask CloseInternalAsync(int reasonCode)
    {
        // Makes sequential close paths idempotent, so Closed is raised and RemoveChannel called
        // only on the first.
        if (_state == ChannelState.Closed)
        {
            return ValueTask.CompletedTask;
        }

        _state = ChannelState.Closed;
        _closeReasonCode = reasonCode;

        // TryComplete lets readers finish the queued payloads before their enumeration ends. A
        // DeliverAsync blocked in WriteAsync gets ChannelClosedException and drops its frame.
        _inboundChannel.Writer.TryComplete();

        _multiplexer.RemoveChannel(Id);

        // Raised synchronously on whichever path performed the close: a delivery, CloseAsync or
        // DisposeAsync.
        Closed?.Invoke(reasonCode);

        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_state != ChannelState.Closed)
        {
            // Closes with NormalClose and waits for the handshake or timeout before the semaphore
            // is disposed.
            await CloseAsync().ConfigureAwait(false);
        }
        _sendSemaphore.Dispose();
    }
}
