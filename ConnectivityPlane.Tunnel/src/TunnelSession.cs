using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Buffers;
using ConnectivityPlane.Tunnel.Crypto;
using ConnectivityPlane.Tunnel.Framing;
using ConnectivityPlane.Tunnel.Messages;
using ConnectivityPlane.Tunnel.Transport;

namespace ConnectivityPlane.Tunnel;

/// <summary>
/// Represents an active tunnel session with encrypted communication.
/// Handles data exchange, ping/pong, and session lifecycle.
/// </summary>
public sealed class TunnelSession : IAsyncDisposable
{
    /// <summary>
    /// Ciphertext starts at this offset in every outgoing packet; header.WriteTo fills the bytes
    /// before it.
    /// </summary>
    private const int HeaderSize = TunnelPacketHeader.HeaderSize;

    private readonly ITunnelTransport _transport;
    private readonly EndPoint _remoteEndPoint;
    private readonly ICipherState _sendCipher;
    private readonly ICipherState _receiveCipher;
    private readonly TunnelSessionOptions _options;
    private readonly ILogger? _logger;
    private readonly Channel<TunnelReceivedPacket> _incomingDataPackets;
    private readonly CancellationTokenSource _cts = new();
    private readonly bool _ownsTransport;

    /// <summary>
    /// One counter feeds Data, Ping, Pong and Close, so no two outgoing packets share a sequence;
    /// the same value goes into the header and into Encrypt.
    /// </summary>
    private int _sendSequence;
    private long _lastPingSentMs;
    private long _lastPongReceivedMs;
    private int _disposed;
    private int _closedFired;

    /// <summary>
    /// Gets the unique session identifier.
    /// </summary>
    public Guid SessionId { get; }

    /// <summary>
    /// Gets the last measured round-trip time, or zero if no ping has been sent.
    /// </summary>
    public TimeSpan RoundTripTime { get; private set; }

    /// <summary>
    /// Gets whether the session is still active.
    /// </summary>
    public bool IsActive => Volatile.Read(ref _disposed) == 0 && !_cts.IsCancellationRequested;

    /// <summary>
    /// Occurs when the session is closed, with the reason code.
    /// </summary>
    public event Action<int>? Closed;

    /// <summary>
    /// Internal constructor for TunnelSession.
    /// Use <see cref="TunnelClient"/> or <see cref="TunnelGatewayListener"/> to create instances.
    /// </summary>
    internal TunnelSession(
        Guid sessionId,
        ITunnelTransport transport,
        EndPoint remoteEndPoint,
        ICipherState sendCipher,
        ICipherState receiveCipher,
        TunnelSessionOptions? options = null,
        ILogger? logger = null,
        bool ownsTransport = true)
    {
        SessionId = sessionId;
        _transport = transport;
        _remoteEndPoint = remoteEndPoint;
        _sendCipher = sendCipher;
        _receiveCipher = receiveCipher;
        _options = options ?? new TunnelSessionOptions();
        _logger = logger;
        _ownsTransport = ownsTransport;
        
        // A buffer of 2000 packets with the DropOldest policy discards (and disposes) the
        // oldest packet instead of blocking the socket when the queue fills up.
        _incomingDataPackets = Channel.CreateBounded<TunnelReceivedPacket>(
            new BoundedChannelOptions(2000)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true, // One session, one consumer
                SingleWriter = false
            },
            dropped => dropped.Dispose());
        _lastPongReceivedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Sends encrypted data through the tunnel.
    /// </summary>
    public async ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        if (!IsActive)
        {
            throw new InvalidOperationException("Session is not active");
        }

        // Increment returns the new value, so the first packet gets sequence 0; after the int
        // wraps negative, the uint cast keeps the numbering rising.
        var sequence = (uint)Interlocked.Increment(ref _sendSequence) - 1;

        var header = TunnelPacketHeader.Create(TunnelMessageType.Data, SessionId, sequence);

        var plaintextSize = data.Length;
        // The encrypted form is 16 bytes longer than the plaintext, e.g. 100 data bytes become
        // 116, giving a 140-byte packet.
        var encryptedSize = plaintextSize + 16;
        var totalSize = HeaderSize + encryptedSize;

        using var buffer = PooledBuffer.Rent(totalSize);

        header.WriteTo(buffer.Span);

        var encryptedPayload = buffer.Span[HeaderSize..];
        _sendCipher.Encrypt(data.Span, encryptedPayload, sequence);

        // Slicing to totalSize sends only the packet bytes, even if the rented memory is longer.
        await _transport.SendAsync(
            buffer.Memory[..totalSize],
            _remoteEndPoint,
            cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Receives decrypted data from the tunnel.
    /// Returns the next data packet received from the remote peer.
    /// </summary>
    public async ValueTask<PooledBuffer> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        if (!IsActive)
        {
            // An inactive session yields Empty rather than throwing, unlike SendAsync.
            return PooledBuffer.Empty;
        }

        try
        {
            // The packet is disposed when this block exits, so the returned plaintext is a
            // separate buffer that the caller owns and must dispose.
            using var packet = await _incomingDataPackets.Reader
                .ReadAsync(cancellationToken)
                .ConfigureAwait(false);

            // Payloads shorter than 16 bytes hold no ciphertext and are dropped; exactly 16 gives
            // a valid zero-length plaintext.
            var plaintextSize = packet.Payload.Length - 16;
            if (plaintextSize < 0)
            {
                return PooledBuffer.Empty;
            }

            var plaintext = PooledBuffer.Rent(plaintextSize);

            if (!_receiveCipher.Decrypt(
                packet.Payload.Span,
                plaintext.Span[..plaintextSize],
                packet.Header.Sequence))
            {
                _logger?.LogWarning("ReceiveAsync: DECRYPTION FAILED for packet seq={Seq}", packet.Header.Sequence);
                plaintext.Dispose();
                // A decryption failure returns Empty, just as cancellation does, so callers cannot
                // tell the two apart.
                return PooledBuffer.Empty;
            }

            return plaintext;
        }
        catch (OperationCanceledException)
        {
            return PooledBuffer.Empty;
        }
    }

    /// <summary>
    /// Receives decrypted data as an async stream.
    /// </summary>
    public async IAsyncEnumerable<PooledBuffer> ReceiveAllAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The enumeration ends when DisposeAsync completes the writer; bad packets are skipped
        // without ending the stream.
        await foreach (var packet in _incomingDataPackets.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            using (packet)
            {
                var plaintextSize = packet.Payload.Length - 16;
                if (plaintextSize < 0)
                {
                    continue;
                }

                var plaintext = PooledBuffer.Rent(plaintextSize);

                if (!_receiveCipher.Decrypt(
                    packet.Payload.Span,
                    plaintext.Span[..plaintextSize],
                    packet.Header.Sequence))
                {
                    _logger?.LogWarning("ReceiveAllAsync: DECRYPTION FAILED for packet seq={Seq}", packet.Header.Sequence);
                    plaintext.Dispose();
                    continue;
                }

                yield return plaintext;
            }
        }
    }

    /// <summary>
    /// Pings the remote peer and waits for the RTT measurement.
    /// </summary>
    public async ValueTask<TimeSpan?> PingAsync(CancellationToken cancellationToken = default)
    {
        if (!IsActive)
        {
            return null;
        }

        var pingPayload = PingPongPayload.Now();
        var sequence = (uint)Interlocked.Increment(ref _sendSequence) - 1;

        var payloadBytes = pingPayload.ToBytes();
        var totalSize = HeaderSize + payloadBytes.Length + 16;
        using var buffer = PooledBuffer.Rent(totalSize);

        var packetSpan = buffer.Span;

        var header = TunnelPacketHeader.Create(TunnelMessageType.Ping, SessionId, sequence);
        header.WriteTo(packetSpan);

        _sendCipher.Encrypt(
            payloadBytes,
            packetSpan[HeaderSize..],
            sequence);

        // This is recorded before sending, so a pong that arrives quickly still compares against
        // it.
        _lastPingSentMs = pingPayload.TimestampMs;

        await _transport.SendAsync(
            buffer.Memory[..totalSize],
            _remoteEndPoint,
            cancellationToken)
            .ConfigureAwait(false);

        // Wait for pong
        using var timeoutCts = new CancellationTokenSource(_options.PongTimeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        // Any pong stored after this ping's timestamp ends the wait; it is not matched to this
        // ping's sequence.
        var pingSentMs = _lastPingSentMs;

        while (!linkedCts.Token.IsCancellationRequested)
        {
            if (_lastPongReceivedMs > pingSentMs)
            {
                return RoundTripTime;
            }

            try
            {
                // This polls every 10 ms, so detection lags the pong by up to that interval.
                await Task.Delay(10, linkedCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // Null means the PongTimeout elapsed or the caller cancelled.
        return null;
    }

    /// <summary>
    /// Initiates graceful shutdown of the session.
    /// </summary>
    public async ValueTask CloseAsync(int reasonCode, CancellationToken cancellationToken = default)
    {
        // After disposal, no Close packet is sent and no event fires.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        try
        {
            var closePayload = new ClosePayload { ReasonCode = reasonCode };
            var payloadBytes = closePayload.ToBytes();

            var sequence = (uint)Interlocked.Increment(ref _sendSequence) - 1;
            var totalSize = HeaderSize + payloadBytes.Length + 16;

            using var buffer = PooledBuffer.Rent(totalSize);

            var header = TunnelPacketHeader.Create(TunnelMessageType.Close, SessionId, sequence);
            header.WriteTo(buffer.Span);

            _sendCipher.Encrypt(
                payloadBytes,
                buffer.Span[HeaderSize..],
                sequence);

            await _transport.SendAsync(
                buffer.Memory[..totalSize],
                _remoteEndPoint,
                cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Ignore errors during close
        }

        // This fires with the caller's reason before DisposeAsync, so the 6204 passed there never
        // reaches listeners.
        FireClosedOnce(reasonCode);
        await DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Processes an incoming packet routed from the transport. On a true result the session owns
    /// the packet; on false, or when handling throws, the caller still owns it.
    /// </summary>
    public async ValueTask<bool> ProcessIncomingPacketAsync(TunnelReceivedPacket packet)
    {
        // OWNERSHIP MODEL:
        // We set queuedSuccessfully = true ONLY for Data packets because 
        // ReceiveAsync/ReceiveAllAsync are the designated owners of those packets 
        // and will call packet.Dispose() via their 'using' blocks.
        // For all other packets (Ping, Pong, Close), we retain ownership 
        // and are responsible for disposing them ourselves once handled.
        bool queuedSuccessfully = false;
        bool handled = false;

        try
        {
            // Packets for another session are refused and left to the caller.
            if (packet.Header.SessionId != SessionId)
            {
                return false;
            }

            switch (packet.Header.Type)
            {
                case TunnelMessageType.Data:
                    // With DropOldest, TryWrite fails only after DisposeAsync has completed the
                    // writer.
                    if (_incomingDataPackets.Writer.TryWrite(packet))
                    {
                        queuedSuccessfully = true;
                        return true;
                    }
                    
                    _logger?.LogWarning("ProcessIncomingPacketAsync: DROPPED data packet - buffer full");
                    // True means the packet belonged to this session, even though it was not
                    // queued.
                    handled = true;
                    return true;

                case TunnelMessageType.Ping:
                    await HandlePingAsync(packet).ConfigureAwait(false);
                    handled = true;
                    return true;

                case TunnelMessageType.Pong:
                    HandlePong(packet);
                    handled = true;
                    return true;

                case TunnelMessageType.Close:
                    await HandleCloseAsync(packet).ConfigureAwait(false);
                    handled = true;
                    return true;

                default:
                    _logger?.LogWarning("Received unexpected message type {Type}", packet.Header.Type);
                    return false;
            }
        }
        finally
        {
            // Protect against memory leaks: if a packet handled here was not handed off to 
            // the session's internal channel, we immediately return the underlying 
            // byte[] to the shared ArrayPool.
            if (handled && !queuedSuccessfully)
            {
                packet.Dispose();
            }
        }
    }

    /// <summary>
    /// The decrypted ping payload goes back unchanged, under a fresh sequence, so the peer can read
    /// its own timestamp from the pong.
    /// </summary>
    private async ValueTask HandlePingAsync(TunnelReceivedPacket packet)
    {
        var payloadLength = packet.Payload.Length - 16;
        if (payloadLength < 0)
        {
            return;
        }

        using var decrypted = PooledBuffer.Rent(payloadLength);
        
        // An undecryptable ping gets no reply, so the peer's PingAsync will time out.
        if (!_receiveCipher.Decrypt(
            packet.Payload.Span,
            decrypted.Span[..payloadLength],
            packet.Header.Sequence))
        {
            _logger?.LogWarning("Failed to decrypt ping");
            return;
        }

        var sequence = (uint)Interlocked.Increment(ref _sendSequence) - 1;

        var pongHeader = TunnelPacketHeader.Create(TunnelMessageType.Pong, SessionId, sequence);
        // The pong is the same size as the ping, e.g. an 8-byte ping plaintext gives a 48-byte
        // pong.
        var pongSize = HeaderSize + payloadLength + 16;
        
        using var pongBuffer = PooledBuffer.Rent(pongSize);
        pongHeader.WriteTo(pongBuffer.Span);

        _sendCipher.Encrypt(
            decrypted.Memory.Span[..payloadLength],
            pongBuffer.Span[HeaderSize..],
            sequence);

        await _transport.SendAsync(
            pongBuffer.Memory[..pongSize],
            _remoteEndPoint)
            .ConfigureAwait(false);
    }

    private void HandlePong(TunnelReceivedPacket packet)
    {
        var payloadLength = packet.Payload.Length - 16;
        if (payloadLength < 0)
        {
            return;
        }

        using var decrypted = PooledBuffer.Rent(payloadLength);
        
        if (!_receiveCipher.Decrypt(
            packet.Payload.Span,
            decrypted.Span[..payloadLength],
            packet.Header.Sequence))
        {
            return;
        }

        // A pong that fails to parse changes nothing, so a waiting PingAsync keeps polling.
        if (PingPongPayload.TryParse(decrypted.Memory.Span[..payloadLength], out var pong) && pong != null)
        {
            _lastPongReceivedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            RoundTripTime = pong.GetRoundTripTime();
        }
    }

    private async ValueTask HandleCloseAsync(TunnelReceivedPacket packet)
    {
        var payloadLength = packet.Payload.Length - 16;
        if (payloadLength < 0)
        {
            return;
        }

        using var decryptedBuffer = PooledBuffer.Rent(payloadLength);

        if (!_receiveCipher.Decrypt(
            packet.Payload.Span,
            decryptedBuffer.Span[..payloadLength],
            packet.Header.Sequence))
        {
            // An undecryptable Close packet is ignored and the session stays open.
            return;
        }

        // This fallback applies only when decryption succeeds but the payload does not parse.
        int reason = ReasonCodes.Close.NormalClose; // Default fallback reason

        if (ClosePayload.TryParse(decryptedBuffer.Memory.Span[..payloadLength], out var closePayload) && closePayload != null)
        {
            reason = closePayload.ReasonCode;
        }

        _logger?.LogInformation("Received close with reason {Reason}", reason);

        FireClosedOnce(reason);
        await DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// CompareExchange lets only the first reason from any close path reach listeners; handlers run
    /// synchronously on the calling thread.
    /// </summary>
    private void FireClosedOnce(int reasonCode)
    {
        if (Interlocked.CompareExchange(ref _closedFired, 1, 0) == 0)
        {
            Closed?.Invoke(reasonCode);
        }
    }

    /// <summary>
    /// Disposes the session and releases resources.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Exchange makes disposal run at most once, even under concurrent calls.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancelling first makes IsActive false before any resource is torn down.
        await _cts.CancelAsync();

        // Completing before draining means that later TryWrite calls fail, and
        // ProcessIncomingPacketAsync disposes those packets itself.
        _incomingDataPackets.Writer.Complete();

        // Clean up suspended unread packets from the channel gracefully
        while (_incomingDataPackets.Reader.TryRead(out var remainingPacket))
        {
            remainingPacket.Dispose();
        }

        _sendCipher.Dispose();
        _receiveCipher.Dispose();

        // A shared transport stays open for its other users.
        if (_ownsTransport)
        {
            await _transport.DisposeAsync().ConfigureAwait(false);
        }

        FireClosedOnce(ReasonCodes.Close.ClientDisconnected);
        // IsActive checks _disposed first, so it never reads this disposed source.
        _cts.Dispose();
    }
}
