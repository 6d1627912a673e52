/*
 * Runs many logical channels over one TunnelSession by tagging every frame with a channel ID.
 * Start launches a receive loop and a keepalive loop. The receive loop parses each incoming frame
 * and decompresses Data payloads. It then creates a channel for an Open, completes a pending
 * OpenChannelAsync for an OpenAck, or routes the frame to the channel registered in _channels,
 * answering unknown IDs with a Reset. Remotely opened channels are queued for AcceptChannelAsync
 * or AcceptChannelsAsync. When the keepalive loop cancels the shared token, the receive loop
 * exits, closes every channel and raises Closed once with the first recorded reason.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Buffers;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// Multiplexes multiple channels over a single tunnel session
/// 将多个通道复用到单个隧道会话上
/// </summary>
public sealed class TunnelMultiplexer : ITunnelMultiplexer, IAsyncDisposable
{
    private readonly TunnelMultiplexerOptions _options;
    private readonly ILogger<TunnelMultiplexer>? _logger;
    /// <summary>
    /// Holds both locally opened and remotely opened channels, so the MaxChannels checks count the
    /// two directions together.
    /// </summary>
    private readonly ConcurrentDictionary<ChannelId, TunnelChannel> _channels = new();
    /// <summary>
    /// One completion source per locally opened channel still waiting for its OpenAck;
    /// HandleOpenAck completes it and CloseAllChannelsAsync cancels it.
    /// </summary>
    private readonly ConcurrentDictionary<ChannelId, TaskCompletionSource<bool>> _pendingOpens = new();
    /// <summary>
    /// Shared by the receive loop, the keepalive loop and channel delivery; cancelling it from the
    /// keepalive loop or DisposeAsync is what ends the receive loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly Channel<TunnelChannel> _pendingAccepts;
    /// <summary>
    /// Incremented before use, so the first ID handed out is MaxReserved + 1.
    /// </summary>
    private int _nextChannelId = ChannelId.MaxReserved; // Start after reserved range / 从保留范围之后开始
    /// <summary>
    /// Cleared when the receive loop ends, after which OpenChannelAsync refuses new channels.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Stays 0 until SetCloseReason stores the first nonzero code.
    /// </summary>
    private int _closeReasonCode; // Why the multiplexer closed / 多路复用器关闭的原因
    private int _closedFired; // 0 = not yet, 1 = event already fired / 0=尚未触发, 1=已触发
    private Task? _receiveTask;
    private Task? _keepaliveTask;

    /// <summary>
    /// Underlying tunnel session
    /// 底层隧道会话
    /// </summary>
    public TunnelSession Session { get; }

    /// <summary>
    /// Whether the multiplexer is running
    /// 多路复用器是否正在运行
    /// </summary>
    public bool IsRunning => _isRunning;

    /// <summary>
    /// Fired once when the multiplexer's receive loop exits, with the recorded close reason
    /// (0 when no reason was recorded, e.g. on graceful session close).
    /// 当多路复用器的接收循环退出时触发一次，参数为记录的关闭原因（未记录原因时为 0，例如优雅关闭）。
    /// </summary>
    public event Action<int>? Closed;

    /// <summary>
    /// Create a multiplexer
    /// 创建多路复用器
    /// </summary>
    public TunnelMultiplexer(
        TunnelSession session,
        TunnelMultiplexerOptions? options = null,
        ILogger<TunnelMultiplexer>? logger = null)
    {
        Session = session;
        _options = options ?? new TunnelMultiplexerOptions();
        _logger = logger;

        // The accept queue holds at most MaxChannels entries; with Wait mode a full queue makes
        // HandleOpenAsync wait, and since it is awaited inside the receive loop, frame processing
        // for every channel pauses until an acceptor reads.
        _pendingAccepts = Channel.CreateBounded<TunnelChannel>(new BoundedChannelOptions(_options.MaxChannels)
        {
            FullMode = BoundedChannelFullMode.Wait
        });
    }

    /// <summary>
    /// Start processing
    /// 开始处理
    /// </summary>
    public void Start()
    {
        // A second call returns without starting a second pair of loops.
        if (_isRunning)
            return;

        _isRunning = true;
        _receiveTask = Task.Run(ReceiveLoopAsync);
        _keepaliveTask = Task.Run(KeepaliveLoopAsync);
    }

    private async Task ReceiveLoopAsync()
    {
        _logger?.LogInformation("Multiplexer receive loop started for session {SessionId}", Session.SessionId);
        long framesReceived = 0;
        try
        {
            // Ends when the session stops yielding buffers or when _cts is cancelled, which the
            // keepalive loop and DisposeAsync both do.
            await foreach (var buffer in Session.ReceiveAllAsync(_cts.Token).ConfigureAwait(false))
            {
                // The pooled buffer is released as soon as ProcessFrameAsync completes, which is
                // why parsing and delivery to the channel are both awaited inside this block.
                using (buffer)
                {
                    framesReceived++;
                    // Only the first five frames are logged, so a long session does not flood the
                    // debug log.
                    if (framesReceived <= 5)
                    {
                        _logger?.LogDebug("Multiplexer received frame #{Count}, {Bytes} bytes", framesReceived, buffer.Length);
                    }

                    await ProcessFrameAsync(buffer.Memory).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger?.LogInformation("Multiplexer receive loop cancelled after {Count} frames", framesReceived);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Multiplexer receive loop error after {Count} frames", framesReceived);
            // Records ProtocolError only if no earlier reason exists, for example a keepalive
            // Timeout set just before cancellation.
            SetCloseReason(ReasonCodes.Mux.ProtocolError);
        }
        finally
        {
            _isRunning = false;
            // A reason of 0 means no path recorded one; channels then close with NormalClose, but
            // Closed still receives 0.
            var reason = Volatile.Read(ref _closeReasonCode);
            _logger?.LogInformation("Multiplexer receive loop ended, total frames: {Count}", framesReceived);
            // Channels are closed before Closed fires, so handlers of the event see an empty
            // channel table and a completed accept queue.
            await CloseAllChannelsAsync(reason == 0 ? ReasonCodes.Close.NormalClose : reason).ConfigureAwait(false);
            FireClosedOnce(reason);
        }
    }

    private async Task KeepaliveLoopAsync()
    {
        // A zero or negative interval turns keepalive off entirely, leaving only transport errors
        // to end the session.
        if (_options.KeepaliveInterval <= TimeSpan.Zero)
        {
            _logger?.LogDebug("Keepalive disabled for session {SessionId}", Session.SessionId);
            return;
        }

        _logger?.LogInformation(
            "Keepalive started for session {SessionId}: interval={Interval}s, maxMissed={MaxMissed}",
            Session.SessionId, _options.KeepaliveInterval.TotalSeconds, _options.MaxMissedKeepalives);

        var missedCount = 0;

        try
        {
            // Immediate first keepalive / 立即发送第一个 keepalive
            await Task.Delay(TimeSpan.FromMilliseconds(250), _cts.Token).ConfigureAwait(false);

            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    // A null RTT is counted as a missed keepalive, and any other exception from
                    // the ping is counted the same way.
                    var rtt = await Session.PingAsync(_cts.Token).ConfigureAwait(false);
                    if (rtt != null)
                    {
                        if (missedCount > 0)
                        {
                            _logger?.LogInformation(
                                "Keepalive recovered after {MissedCount} missed, RTT={Rtt:F1}ms, session {SessionId}",
                                missedCount, rtt.Value.TotalMilliseconds, Session.SessionId);
                        }
                        // Only consecutive misses count: with MaxMissedKeepalives 3, the sequence
                        // miss, miss, success resets to 0, while three misses in a row end the
                        // session.
                        missedCount = 0;
                    }
                    else
                    {
                        missedCount++;
                        _logger?.LogWarning(
                            "Keepalive timeout ({MissedCount}/{MaxMissed}), session {SessionId}",
                            missedCount, _options.MaxMissedKeepalives, Session.SessionId);

                        if (missedCount >= _options.MaxMissedKeepalives)
                        {
                            _logger?.LogError(
                                "Tunnel dead: {MissedCount} consecutive keepalive failures, closing session {SessionId}",
                                missedCount, Session.SessionId);
                            // The reason is recorded before cancelling, so the receive loop's
                            // finally reads Timeout rather than 0 and passes it to the channels
                            // and to Closed.
                            SetCloseReason(ReasonCodes.Tunnel.Timeout);
                            await _cts.CancelAsync().ConfigureAwait(false);
                            return;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    missedCount++;
                    _logger?.LogWarning(ex,
                        "Keepalive error ({MissedCount}/{MaxMissed}), session {SessionId}",
                        missedCount, _options.MaxMissedKeepalives, Session.SessionId);

                    if (missedCount >= _options.MaxMissedKeepalives)
                    {
                        _logger?.LogError(
                            "Tunnel dead: keepalive errors, closing session {SessionId}",
                            Session.SessionId);
                        SetCloseReason(ReasonCodes.Tunnel.Timeout);
                        await _cts.CancelAsync().ConfigureAwait(false);
                        return;
                    }
                }

                // Cancellation during this wait throws out of the while loop to the outer catch
                // below, which ends the loop quietly.
                await Task.Delay(_options.KeepaliveInterval, _cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown / 正常关闭
        }

        _logger?.LogDebug("Keepalive loop ended for session {SessionId}", Session.SessionId);
    }

    private async ValueTask ProcessFrameAsync(ReadOnlyMemory<byte> data)
    {
        // Frames that fail to parse are dropped with only a warning; no Reset is sent because
        // there is no trustworthy channel ID.
        if (!MuxFrame.TryParse(data.Span, out var frame) || frame is null)
        {
            _logger?.LogWarning("Failed to parse mux frame");
            return;
        }

        // Version fences: refuse frames of any other mux version.
        // 版本栅栏：拒绝其他版本的多路复用帧
        if (frame.Header.Version != MuxFrameHeader.CurrentVersion)
        {
            _logger?.LogWarning("Unsupported mux version: {Version}", frame.Header.Version);
            // Resets and acknowledgements sent from the receive path use the default token, so the
            // shutdown token cannot cancel them.
            await SendFrameAsync(MuxFrame.CreateReset(frame.Header.ChannelId, 0, ReasonCodes.Mux.ProtocolError), default).ConfigureAwait(false);
            return;
        }

        // Decompress if needed / 如果需要则解压缩
        if (frame.Header.IsCompressed && frame.Header.FrameType == MuxFrameType.Data)
        {
            try
            {
                // A frame that fails to decompress is dropped without a Reset, leaving the channel
                // open.
                var decompressed = MuxFrameCompressor.Decompress(frame.Payload.Span);
                // The rebuilt frame carries flag 0, so channels always receive plain payloads and
                // never see the compressed form.
                frame = MuxFrame.Create(
                    frame.Header.ChannelId,
                    MuxFrameType.Data,
                    frame.Header.Sequence,
                    decompressed,
                    0);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to decompress frame for channel {ChannelId}", frame.Header.ChannelId);
                return;
            }
        }

        switch (frame.Header.FrameType)
        {
            case MuxFrameType.Open:
                await HandleOpenAsync(frame).ConfigureAwait(false);
                break;

            case MuxFrameType.OpenAck:
                HandleOpenAck(frame);
                break;

            case MuxFrameType.Data:
                // A Data frame for an unknown ID is answered with a Reset carrying
                // ChannelNotFound, telling the peer to drop its side of that channel.
                if (_channels.TryGetValue(frame.Header.ChannelId, out var channel))
                {
                    if (_logger?.IsEnabled(LogLevel.Debug) == true)
                    {
                        _logger.LogDebug("Routing Data frame to channel {ChannelId}, {Bytes} bytes, state={State}",
                            frame.Header.ChannelId, frame.Payload.Length, channel.State);
                    }
                    // Delivery is awaited, so a channel that is slow to take its data holds up
                    // frames for every other channel on this session.
                    await channel.DeliverAsync(frame, _cts.Token).ConfigureAwait(false);
                }
                else
                {
                    _logger?.LogWarning("Data frame for unknown channel: {ChannelId}, active channels: [{Channels}]",
                        frame.Header.ChannelId, string.Join(", ", _channels.Keys.Select(k => k.ToString())));
                    await SendFrameAsync(MuxFrame.CreateReset(frame.Header.ChannelId, 0, ReasonCodes.Mux.ChannelNotFound), default).ConfigureAwait(false);
                }
                break;

            default:
                // Route other frames to channel / 将其他帧路由到通道
                if (_channels.TryGetValue(frame.Header.ChannelId, out var otherChannel))
                {
                    await otherChannel.DeliverAsync(frame, _cts.Token).ConfigureAwait(false);
                }
                else
                {
                    _logger?.LogWarning("Frame type {Type} for unknown channel: {ChannelId}",
                        frame.Header.FrameType, frame.Header.ChannelId);
                    await SendFrameAsync(MuxFrame.CreateReset(frame.Header.ChannelId, 0, ReasonCodes.Mux.ChannelNotFound), default).ConfigureAwait(false);
                }
                break;
        }
    }

    private async ValueTask HandleOpenAsync(MuxFrame frame)
    {
        // Only the channel type from the Open payload is used; the direction and window fields are
        // ignored here.
        var (type, _, _) = frame.ParseOpenPayload();
        _logger?.LogDebug("Received Open for channel {ChannelId}, type {Type}", frame.Header.ChannelId, type);

        // This limit counts channels in both directions, so a peer can be refused even when this
        // side has opened few channels itself.
        if (_channels.Count >= _options.MaxChannels)
        {
            await SendFrameAsync(MuxFrame.CreateReset(frame.Header.ChannelId, 0, ReasonCodes.Mux.TooManyChannels), default).ConfigureAwait(false);
            return;
        }

        var channel = new TunnelChannel(frame.Header.ChannelId, type, this, _options.ChannelOptions, _logger);

        // The new TunnelChannel is discarded when the ID is already present; only the existing
        // entry is answered.
        if (!_channels.TryAdd(frame.Header.ChannelId, channel))
        {
            // Channel ID already exists — possibly a retry from the remote side
            // 通道 ID 已存在 — 可能是远程端的重试
            if (_channels.TryGetValue(frame.Header.ChannelId, out var existing) && existing.Type == type)
            {
                // Same channel, same type — re-send OpenAck (idempotent)
                // 相同通道、相同类型 — 重新发送 OpenAck（幂等操作）
                _logger?.LogDebug("Re-sending OpenAck for existing channel {ChannelId} (retry from remote)", frame.Header.ChannelId);
                // A repeated Open of the same type gets the same kind of OpenAck again, so the
                // retries from OpenChannelAsync on the peer are harmless.
                await SendFrameAsync(MuxFrame.CreateOpenAck(
                    frame.Header.ChannelId,
                    existing.GetNextSendSequence(),
                    65536u), default).ConfigureAwait(false);
            }
            else
            {
                // Same ID with a different type is treated as a collision and refused with
                // ChannelRejected instead of replacing the existing channel.
                await SendFrameAsync(MuxFrame.CreateReset(frame.Header.ChannelId, 0, ReasonCodes.Mux.ChannelRejected), default).ConfigureAwait(false);
            }
            return;
        }

        await SendFrameAsync(MuxFrame.CreateOpenAck(
            frame.Header.ChannelId,
            channel.GetNextSendSequence(),
            65536u), default).ConfigureAwait(false);

        // The channel is marked open only after the OpenAck send has returned, and queued for
        // acceptance only after that.
        channel.SetOpen();

        await _pendingAccepts.Writer.WriteAsync(channel, _cts.Token).ConfigureAwait(false);
    }

    private void HandleOpenAck(MuxFrame frame)
    {
        // An OpenAck with no pending open, such as a duplicate reply to a retried Open, is
        // ignored.
        if (_pendingOpens.TryRemove(frame.Header.ChannelId, out var tcs))
        {
            if (_channels.TryGetValue(frame.Header.ChannelId, out var channel))
            {
                channel.SetOpen();
            }
            // The opener was created with RunContinuationsAsynchronously, so completing it here
            // does not run the caller's code on the receive loop.
            tcs.TrySetResult(true);
        }
    }

    /// <summary>
    /// Open a new channel
    /// 打开新通道
    /// </summary>
    public async ValueTask<ITunnelChannel> OpenChannelAsync(
        ChannelType type,
        ChannelId? preferredId = null,
        CancellationToken cancellationToken = default)
    {
        if (!_isRunning)
            throw new InvalidOperationException("Multiplexer not running");

        // Checked again only by the TryAdd below, so concurrent callers can briefly exceed
        // MaxChannels.
        if (_channels.Count >= _options.MaxChannels)
            throw new InvalidOperationException("Maximum channels reached");

        var channelId = preferredId ?? AllocateChannelId();
        var channel = new TunnelChannel(channelId, type, this, _options.ChannelOptions, _logger);

        // A caller-supplied preferredId that is already registered fails here immediately instead
        // of waiting for the peer.
        if (!_channels.TryAdd(channelId, channel))
        {
            throw new InvalidOperationException($"Channel ID {channelId} already in use");
        }

        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the first Open is sent, so an OpenAck that arrives right away still
        // finds its completion source.
        _pendingOpens[channelId] = tcs;

        try
        {
            var frame = MuxFrame.CreateOpen(
                channelId,
                channel.GetNextSendSequence(),
                type,
                ChannelDirection.Bidirectional,
                _options.ChannelOptions.InitialWindowSize);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // OpenTimeout bounds the whole retry loop: with a 10 s timeout and a 2 s retry
            // interval, the Open goes out about five times before giving up.
            cts.CancelAfter(_options.OpenTimeout);

            var retryInterval = _options.OpenRetryInterval;
            var attempt = 0;

            while (!cts.Token.IsCancellationRequested)
            {
                attempt++;
                if (attempt > 1)
                {
                    _logger?.LogDebug("Re-sending Open for channel {ChannelId}, attempt {Attempt}", channelId, attempt);
                }
                // Every attempt sends the identical frame with the same sequence number, which the
                // peer's idempotent handling of a duplicate Open relies on.
                await SendFrameAsync(frame, cts.Token).ConfigureAwait(false);

                // When the timeout or caller cancellation arrives during this delay, WhenAny
                // returns the cancelled delay instead of throwing, and the loop ends with the
                // TimeoutException below.
                var retryTask = Task.Delay(retryInterval, cts.Token);
                if (await Task.WhenAny(tcs.Task, retryTask).ConfigureAwait(false) == tcs.Task)
                {
                    // A shutdown cancels the pending open instead of acknowledging it, and this
                    // await then throws.
                    await tcs.Task.ConfigureAwait(false);
                    _logger?.LogDebug("Channel {ChannelId} opened, type {Type} (attempt {Attempt})", channelId, type, attempt);
                    return channel;
                }
            }

            _channels.TryRemove(channelId, out _);
            throw new TimeoutException($"Channel open timed out after {attempt} attempts");
        }
        catch
        {
            // Any failure, including the TimeoutException above, removes both the pending open and
            // the channel so the ID can be reused.
            _pendingOpens.TryRemove(channelId, out _);
            _channels.TryRemove(channelId, out _);
            throw;
        }
    }

    /// <summary>
    /// Accept an incoming channel
    /// 接受传入的通道
    /// </summary>
    public async ValueTask<ITunnelChannel> AcceptChannelAsync(
        ChannelType type,
        CancellationToken cancellationToken = default)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Throws once CloseAllChannelsAsync has completed the queue, so waiting acceptors end
            // when the multiplexer closes.
            var channel = await _pendingAccepts.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);

            // AcceptChannelAsync and AcceptChannelsAsync read the same queue, so a channel taken
            // by one caller is never seen by another.
            if (channel.Type == type)
            {
                return channel;
            }

            // Put it back and continue waiting / 放回并继续等待
            await _pendingAccepts.Writer.WriteAsync(channel, cancellationToken).ConfigureAwait(false);
            // A channel of another type goes to the back of the queue, and the short pause keeps
            // two acceptors of different types from cycling it without pause.
            await Task.Delay(10, cancellationToken).ConfigureAwait(false);
        }

        throw new OperationCanceledException(cancellationToken);
    }

    /// <summary>
    /// Accept incoming channels
    /// 接受传入的通道
    /// </summary>
    public async IAsyncEnumerable<ITunnelChannel> AcceptChannelsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Finishes normally once the queue is completed at shutdown, after already queued channels
        // are yielded.
        await foreach (var channel in _pendingAccepts.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return channel;
        }
    }

    /// <summary>
    /// Get a channel by ID / 通过 ID 获取通道
    /// </summary>
    public ITunnelChannel? GetChannel(ChannelId id)
    {
        return _channels.TryGetValue(id, out var channel) ? channel : null;
    }

    internal async ValueTask SendFrameAsync(MuxFrame frame, CancellationToken cancellationToken)
    {
        try
        {
            // Compress if enabled and eligible
            if (_options.EnableCompression && frame.Header.FrameType == MuxFrameType.Data)
            {
                // Compression applies only to Data frames on registered channels whose type
                // qualifies and whose payload TryCompress accepts; otherwise the frame is sent
                // unchanged.
                if (_channels.TryGetValue(frame.Header.ChannelId, out var channel) &&
                    MuxFrameCompressor.ShouldCompress(channel.Type))
                {
                    if (MuxFrameCompressor.TryCompress(frame.Payload.Span, out var compressed))
                    {
                        var compressedFrame = MuxFrame.Create(
                            frame.Header.ChannelId,
                            MuxFrameType.Data,
                            frame.Header.Sequence,
                            compressed,
                            1); // compression enabled flag

                        await SendSerializedAsync(compressedFrame, cancellationToken).ConfigureAwait(false);
                        return;
                    }
                }
            }

            await SendSerializedAsync(frame, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex,
                "SendFrameAsync: failed to send frame type={Type} channel={ChannelId}",
                frame.Header.FrameType, frame.Header.ChannelId);
            // The failure is logged and rethrown, so callers such as OpenChannelAsync see it
            // directly.
            throw;
        }
    }

    private async ValueTask SendSerializedAsync(MuxFrame frame, CancellationToken cancellationToken)
    {
        // The rented buffer is sized to the frame's total size and is returned only after
        // SendAsync completes.
        using var buffer = PooledBuffer.Rent(frame.TotalSize);
        frame.WriteTo(buffer.Span);
        await Session.SendAsync(buffer.Memory, cancellationToken).ConfigureAwait(false);
    }

    internal void RemoveChannel(ChannelId id)
    {
        // Only removes the table entry; no Reset or Close frame is sent from here.
        _channels.TryRemove(id, out _);
    }

    /// <summary>
    /// Allocate a free local channel ID. Both peers start at 256, so each side skips
    /// IDs still occupied in its own channel dictionary to avoid silent collisions
    /// (e.g. outbound control channel colliding with a forwarded SSH channel).
    /// 分配未占用的本地通道 ID。双方都从 256 开始，因此每一方会跳过本地通道字典中仍占用的 ID，
    /// 以避免静默碰撞（例如出站控制通道与转发的 SSH 通道碰撞）。
    /// </summary>
    private ChannelId AllocateChannelId()
    {
        while (true)
        {
            // Increment and range check are not done as one atomic step; the compare-exchange
            // below lets only the thread that saw the overflow value reset the counter.
            var raw = Interlocked.Increment(ref _nextChannelId);
            if (raw > ushort.MaxValue)
            {
                // Wrap example: with the counter at 65535, the increment gives 65536, which is out
                // of range, so the counter goes back to MaxReserved and the next increment yields
                // MaxReserved + 1.
                Interlocked.CompareExchange(ref _nextChannelId, ChannelId.MaxReserved, raw);
                continue;
            }
            var id = new ChannelId((ushort)raw);
            // IDs still in _channels are skipped, so a long-lived channel is not collided with
            // after the counter wraps.
            if (id.Value != 0 && !id.IsReserved && !_channels.ContainsKey(id))
                return id;
        }
    }

    /// <summary>
    /// First caller wins — subsequent close paths (receive-loop exit, keepalive timeout,
    /// transport error) won't overwrite the original reason.
    /// 先到先得 —— 后续关闭路径（接收循环退出、keepalive 超时、传输错误）不会覆盖原始原因。
    /// </summary>
    private void SetCloseReason(int reasonCode)
    {
        Interlocked.CompareExchange(ref _closeReasonCode, reasonCode, 0);
    }

    private void FireClosedOnce(int reasonCode)
    {
        // The receive loop's finally is the only caller, so Closed fires only if Start was called.
        if (Interlocked.CompareExchange(ref _closedFired, 1, 0) == 0)
        {
            Closed?.Invoke(reasonCode);
        }
    }

    private async ValueTask CloseAllChannelsAsync(int reasonCode)
    {
        // Completing the queue ends AcceptChannelsAsync enumerations and makes pending
        // AcceptChannelAsync reads throw.
        _pendingAccepts.Writer.TryComplete();

        foreach (var tcs in _pendingOpens.Values)
        {
            // Cancelling instead of completing makes the await on tcs.Task in OpenChannelAsync
            // throw rather than return a channel that was never acknowledged.
            tcs.TrySetCanceled();
        }
        _pendingOpens.Clear();

        // The table is copied and cleared before closing, so closing one channel cannot change the
        // set being looped over.
        var channels = _channels.Values.ToList();
        _channels.Clear();

        foreach (var channel in channels)
        {
            try
            {
                // One channel failing to close is logged and does not stop the others from
                // closing.
                await channel.CloseAsync(reasonCode).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Error closing channel {ChannelId}", channel.Id);
            }
        }
    }

    /// <summary>
    /// Dispose
    /// 释放资源
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!_cts.IsCancellationRequested)
        {
            _cts.Cancel();
        }

        if (_receiveTask != null)
        {
            try
            {
                // The receive loop's finally has already closed the channels with the recorded
                // reason, so the call to CloseAllChannelsAsync below usually finds nothing left;
                // it matters when Start was never called.
                await _receiveTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        if (_keepaliveTask != null)
        {
            try
            {
                await _keepaliveTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Safe to repeat: completing the queue again and clearing empty tables has no further
        // effect.
        await CloseAllChannelsAsync(ReasonCodes.Close.NormalClose).ConfigureAwait(false);
        _cts.Dispose();
    }
}
