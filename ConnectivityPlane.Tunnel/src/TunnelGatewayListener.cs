using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Buffers;
using ConnectivityPlane.Tunnel.Crypto;
using ConnectivityPlane.Tunnel.Framing;
using ConnectivityPlane.Tunnel.Messages;
using ConnectivityPlane.Tunnel.Transport;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.Tunnel;

/// <summary>
/// Options for session timing and keepalive behavior.
/// </summary>
public sealed record TunnelSessionOptions
{
    /// <summary>
    /// Interval between ping frames. Must be less than idle timeout.
    /// Default: 25 seconds.
    /// </summary>
    public TimeSpan PingInterval { get; init; } = TimeSpan.FromSeconds(25);

    /// <summary>
    /// How long to wait for Pong before marking path as degraded.
    /// Default: 5 seconds.
    /// </summary>
    public TimeSpan PongTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Maximum time to wait for handshake completion.
    /// Default: 10 seconds.
    /// </summary>
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(10);
}

/// <summary>
/// Accepts incoming tunnel connections from clients.
/// Validates tickets issued by the control plane.
/// </summary>
public sealed class TunnelGatewayListener : IAsyncDisposable
{
    private ITunnelTransport _transport;
    private NoiseKeyPair _staticKeyPair;
    private INoiseHandshakeFactory _handshakeFactory;
    private TicketValidator _ticketValidator;
    private ILogger<TunnelGatewayListener>? _logger;
    private readonly TunnelSessionOptions _sessionOptions;
    private readonly CancellationTokenSource _cts;
    private readonly ConcurrentDictionary<Guid, TunnelSession> _activeSessions;
    private TunnelGatewayState _state;
    private bool _disposed;

    /// <summary>
    /// Creates a gateway listener with a mockable transport.
    /// </summary>
    public TunnelGatewayListener(
        ITunnelTransport transport,
        NoiseKeyPair staticKeyPair,
        INoiseHandshakeFactory handshakeFactory,
        TicketValidator ticketValidator,
        TunnelSessionOptions? sessionOptions = null,
        ILogger<TunnelGatewayListener>? logger = null)
    {
        _transport = transport;
        _staticKeyPair = staticKeyPair;
        _handshakeFactory = handshakeFactory;
        _ticketValidator = ticketValidator;
        _logger = logger;
        _sessionOptions = sessionOptions ?? new TunnelSessionOptions();
        _cts = new CancellationTokenSource();
        _activeSessions = new ConcurrentDictionary<Guid, TunnelSession>();
    }

    /// <summary>
    /// Gets the current gateway state.
    /// </summary>
    public TunnelGatewayState State => _state;

    /// <summary>
    /// Raised when a new session is established.
    /// </summary>
    public event Func<TunnelSession, ValueTask>? SessionEstablished;

    /// <summary>
    /// Starts accepting packets on the tunnel transport.
    /// </summary>
    public async Task AcceptAsync(CancellationToken cancellationToken = default)
    {
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);

        _logger?.LogInformation("Gateway listener started on {Endpoint}", _transport.LocalEndPoint);

        while (!linkedCts.Token.IsCancellationRequested)
        {
            // A fresh buffer is rented on every pass because ProcessPacketAsync may hand it on to
            // a session that keeps it after this iteration.
            var buffer = PooledBuffer.Rent(PooledBuffer.ReceiveBufferSize);

            var bufferConsumed = false;
            try
            {
                var result = await _transport.ReceiveAsync(buffer.Memory, linkedCts.Token).ConfigureAwait(false);
                // Once ProcessPacketAsync is called, it owns the buffer, even if it throws. The
                // finally below disposes it only when the receive failed or was cancelled.
                bufferConsumed = true;
                await ProcessPacketAsync(buffer, result.BytesReceived, result.RemoteEndPoint).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Stop, DisposeAsync or the caller's token ends the loop, and
                // the gateway then reports Closed.
                break;
            }
            catch (EndOfStreamException)
            {
                // TCP tunnel connection closed — client disconnected cleanly
                _logger?.LogInformation("TCP tunnel connection closed (EndOfStream)");
                break;
            }
            catch (IOException ex) when (ex.InnerException is SocketException)
            {
                // Socket error on TCP tunnel (client crashed, network lost)
                _logger?.LogInformation(ex, "TCP tunnel connection lost");
                break;
            }
            catch (Exception ex)
            {
                // Any other error is logged and the loop keeps receiving, so one bad packet does
                // not stop the listener.
                _logger?.LogError(ex, "Error processing packet");
            }
            finally
            {
                if (!bufferConsumed)
                {
                    buffer.Dispose();
                }
            }
        }

        _state = TunnelGatewayState.Closed;
    }

    /// <summary>
    /// Optional handler for STUN NAT probe packets. When set, incoming packets
    /// that pass <see cref="NatProbeProtocol.IsProbe"/> validation are forwarded
    /// to this callback with the raw bytes and the sender's endpoint instead of
    /// going through normal tunnel framing.
    /// Set to <c>null</c> (default) to discard probe packets silently.
    /// </summary>
    public Func<ReadOnlyMemory<byte>, EndPoint, bool>? ProbeHandler { get; set; }

    /// <summary>
    /// Processes a received packet, either handshake or transport.
    /// Takes ownership of the buffer &#8212; disposes it when not needed after dispatch.
    /// </summary>
    private async ValueTask ProcessPacketAsync(PooledBuffer buffer, int length, EndPoint remoteEndPoint)
    {
        // Check for STUN probe packets before attempting tunnel framing
        var region = buffer.Span;
        // Probes are checked before header parsing, so they never reach tunnel framing or session
        // lookup.
        if (NatProbeProtocol.IsProbe(region[..length]))
        {
            try
            {
                // The handler's return value is ignored. The memory it receives is only valid
                // during the call, because the buffer is disposed right after.
                ProbeHandler?.Invoke(buffer.Memory[..length], remoteEndPoint);
            }
            catch (Exception ex)
            {
                // A throwing probe handler is logged at debug level and swallowed so that the
                // receive loop continues.
                _logger?.LogDebug(ex, "NAT probe handler threw for packet from {Endpoint}", remoteEndPoint);
            }
            finally
            {
                buffer.Dispose();
            }

            return;
        }

        // Packets that fail header parsing are dropped without a reply.
        if (!TunnelPacketHeader.TryReadFrom(region[..length], out var header))
        {
            _logger?.LogWarning("Received malformed packet from {Endpoint}", remoteEndPoint);
            buffer.Dispose();
            return;
        }

        // Handle ClientHello for new sessions
        if (header.Type == TunnelMessageType.ClientHello)
        {
            // Parse into POCO before disposing the buffer
            try
            {
                // The hello is parsed into its own object before the finally releases the pooled
                // buffer.
                var clientHello = TunnelPacket.Parse(buffer.Span[..length]);
                // The receive loop awaits this call, so no further packet is read until the
                // handshake and any SessionEstablished handlers finish.
                await HandleClientHelloAsync(clientHello, remoteEndPoint).ConfigureAwait(false);
            }
            finally
            {
                buffer.Dispose();
            }

            return;
        }

        // For other messages, look up session and forward
        var receivedPacket = new TunnelReceivedPacket(header, buffer, length - TunnelPacketHeader.HeaderSize);
        var handled = false;

        try
        {
            if (_activeSessions.TryGetValue(header.SessionId, out var session))
            {
                // A true result means the session took ownership of the packet. Otherwise it is
                // disposed below.
                handled = await session.ProcessIncomingPacketAsync(receivedPacket).ConfigureAwait(false);
            }
            else
            {
                // Packets for unknown sessions are dropped with no reply.
                _logger?.LogDebug(
                    "Received {Type} for unknown session {SessionId} from {Endpoint}",
                    header.Type, header.SessionId, remoteEndPoint);
            }
        }
        finally
        {
            if (!handled)
            {
                receivedPacket.Dispose();
            }
        }
    }

    /// <summary>
    /// Handles a ClientHello message.
    /// </summary>
    private async ValueTask HandleClientHelloAsync(TunnelPacket packet, EndPoint remoteEndPoint)
    {
        // State is shared across all clients, so it reflects only the most recent ClientHello.
        _state = TunnelGatewayState.Handshaking;
        _logger?.LogDebug("Received ClientHello from {Endpoint}", remoteEndPoint);

        // Parse ClientHello payload
        if (!ClientHelloPayload.TryParse(packet.Payload.Span, out var clientHello) || clientHello == null)
        {
            // A payload that cannot be parsed is rejected under the original packet's session ID.
            await SendRejectAsync(packet.Header.SessionId, remoteEndPoint, ReasonCodes.Handshake.MalformedMessage).ConfigureAwait(false);

            // Return to Listening — failed handshakes are non-fatal, let the listener accept new ClientHellos
            _state = TunnelGatewayState.Listening;
            return;
        }

        // Validate ticket
        var validationResult = _ticketValidator(clientHello.Ticket);
        if (!validationResult.IsValid)
        {
            _logger?.LogInformation("Ticket validation failed: {Reason}", validationResult.ReasonCode);
            await SendRejectAsync(packet.Header.SessionId, remoteEndPoint, validationResult.ReasonCode).ConfigureAwait(false);

            // Return to Listening — failed handshakes are non-fatal, let the listener accept new ClientHellos
            _state = TunnelGatewayState.Listening;
            return;
        }

        // Create responder handshake using the factory
        using var handshake = _handshakeFactory.CreateResponder();

        // Process ClientHello
        var responderResult = handshake.RespondToHandshake(
            _staticKeyPair,
            clientHello.NoiseMessage);

        // A failed responder step is rejected with the same reason code as a failed completion
        // below.
        if (!responderResult.Success)
        {
            _logger?.LogWarning("Noise handshake failed: {Error}", responderResult.Error);
            await SendRejectAsync(packet.Header.SessionId, remoteEndPoint, ReasonCodes.Handshake.NoiseHandshakeFailed).ConfigureAwait(false);

            // Return to Listening — failed handshakes are non-fatal, let the listener accept new ClientHellos
            _state = TunnelGatewayState.Listening;
            return;
        }

        // Complete handshake immediately (we're the responder; the initiator's message was processed above).
        var completeResult = handshake.CompleteHandshake(null);

        // A session needs both ciphers, so a missing one is treated as a failed handshake.
        if (!completeResult.Success || completeResult.SendCipher == null || completeResult.ReceiveCipher == null)
        {
            _logger?.LogWarning("Noise handshake completion failed: {Error}", completeResult.Error);
            await SendRejectAsync(packet.Header.SessionId, remoteEndPoint, ReasonCodes.Handshake.NoiseHandshakeFailed).ConfigureAwait(false);

            _state = TunnelGatewayState.Listening;
            return;
        }

        // Use session ID from validation or fall back to the packet's session ID
        var sessionId = validationResult.SessionId ?? packet.Header.SessionId;

        // Send ServerHello with the message to send from handshake
        var responderServerHello = new ServerHelloPayload
        {
            NoiseMessage = completeResult.MessageToSend ?? [],
        };

        var responderHelloPacket = TunnelPacket.Create(
            TunnelMessageType.ServerHello,
            sessionId,
            0, // Transport seq starts at 0
            responderServerHello.ToBytes());

        // ServerHello is sent before the session is tracked. Because the loop is sequential, no
        // packet for this session can be processed in between.
        await _transport.SendAsync(responderHelloPacket.ToBytes(), remoteEndPoint).ConfigureAwait(false);

        // Create session
        var session = new TunnelSession(
            sessionId,
            _transport,
            remoteEndPoint,
            completeResult.SendCipher,
            completeResult.ReceiveCipher,
            _sessionOptions,
            _logger,
            ownsTransport: false);
        // The session shares the listener's transport (ownsTransport: false), so only DisposeAsync
        // below disposes it. A repeated hello for a tracked session ID replaces that session,
        // which is disposed before the new one is tracked.
        if (_activeSessions.TryRemove(sessionId, out var replaced))
        {
            await replaced.DisposeAsync().ConfigureAwait(false);
        }
        _activeSessions[sessionId] = session;

        // Subscribe to session closed to remove from tracking
        session.Closed += OnSessionClosed;

        // The handler unsubscribes itself and removes the tracked entry by ID when the session
        // closes.
        void OnSessionClosed(int reasonCode)
        {
            session.Closed -= OnSessionClosed;
            _activeSessions.TryRemove(sessionId, out _);
            _logger?.LogDebug("Session {SessionId} removed from tracking (reason: {Reason})",
                sessionId, reasonCode);
        }

        _state = TunnelGatewayState.Established;
        _logger?.LogInformation("Session {SessionId} established with {Endpoint}", sessionId, remoteEndPoint);

        // Raise event
        if (SessionEstablished != null)
        {
            // Exceptions from subscribers propagate to the receive loop, which logs them and
            // continues.
            await SessionEstablished(session).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends a server reject message.
    /// </summary>
    private async ValueTask SendRejectAsync(Guid sessionId, EndPoint remoteEndPoint, int reasonCode)
    {
        var reject = new ServerRejectPayload { ReasonCode = reasonCode };
        // Rejects carry sequence 0 and the session ID they were given.
        var packet = TunnelPacket.Create(
            TunnelMessageType.ServerReject,
            sessionId,
            0,
            reject.ToBytes());

        await _transport.SendAsync(packet.ToBytes(), remoteEndPoint).ConfigureAwait(false);
    }

    /// <summary>
    /// Signals the listener to stop at the next loop iteration.
    /// </summary>
    public void Stop()
    {
        // This cancels the current receive, and the loop exits and marks the gateway Closed.
        _cts.Cancel();
    }

    /// <summary>
    /// Disposes the gateway listener, its sessions and the transport.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        // Cancelling first stops the receive loop before sessions and the transport are torn down.
        await _cts.CancelAsync();

        // Close all sessions
        foreach (var session in _activeSessions.Values)
        {
            try
            {
                // Failures here are ignored so that every session and the transport still get
                // disposed.
                await session.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Best-effort session cleanup during disposal
            }
        }

        _activeSessions.Clear();

        await _transport.DisposeAsync().ConfigureAwait(false);
        _cts.Dispose();
    }
}
