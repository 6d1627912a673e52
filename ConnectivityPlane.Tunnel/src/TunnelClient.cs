/*
 * Connects a tunnel client to a gateway over a caller-supplied transport by trying each candidate
 * endpoint in order. For each endpoint it starts a fresh Noise initiator, sends a ClientHello with
 * the ticket, then reads from the transport under a per-endpoint timeout. It ignores unrelated
 * packets until a ServerReject or a ServerHello arrives from that endpoint. A ServerHello
 * completes the handshake, and the resulting ciphers build a TunnelSession that the client keeps
 * until DisposeAsync closes it. Timeouts and socket errors move on to the next endpoint, while
 * rejects and handshake failures end the attempt at once.
 */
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
/// Initiates tunnel connections to a gateway: sends ClientHello with the ticket and the first
/// Noise message, and builds a session from the ServerHello. Reads the transport only during
/// the handshake; afterwards the caller feeds received packets to the session.
/// </summary>
public sealed class TunnelClient : IAsyncDisposable
{
    private readonly INoiseHandshakeFactory _handshakeFactory;
    private readonly TunnelSessionOptions _options;
    private readonly ILogger<TunnelClient>? _logger;
    private TunnelSession? _session;

    public TunnelClient(
        INoiseHandshakeFactory handshakeFactory,
        TunnelSessionOptions? options = null,
        ILogger<TunnelClient>? logger = null)
    {
        _handshakeFactory = handshakeFactory;
        _options = options ?? new TunnelSessionOptions();
        _logger = logger;
    }

    /// <summary>
    /// Tries the gateway endpoints in turn, one ClientHello each, until one answers within
    /// the handshake timeout. The session shares the transport and is owned by this client.
    /// </summary>
    public async Task<TunnelConnectionResult> ConnectAsync(
        ITunnelTransport transport,
        IReadOnlyList<EndPoint> endpoints,
        byte[] gatewayPublicKey,
        byte[] ticket,
        CancellationToken cancellationToken = default)
    {
        // Returned unchanged when the list is empty. Otherwise each failed endpoint overwrites it,
        // so the last failure decides: a timeout on the first endpoint followed by a socket error
        // on the second yields SocketError.
        var reasonCode = ReasonCodes.Transport.AllCandidatesFailed;
        // One receive buffer is reused for every endpoint and every read; each packet is parsed
        // before the next read overwrites it.
        var buffer = new byte[PooledBuffer.ReceiveBufferSize];

        foreach (var endpoint in endpoints)
        {
            // Each endpoint gets its own handshake state, disposed at the end of its iteration, so
            // nothing from a timed-out attempt leaks into the next.
            using var handshake = _handshakeFactory.CreateInitiator();
            var initiation = handshake.InitiateHandshake(gatewayPublicKey);
            // A failure to build the first Noise message ends the whole connect rather than only
            // this endpoint.
            if (!initiation.Success || initiation.MessageToSend == null)
            {
                _logger?.LogWarning("Noise handshake initiation failed: {Error}", initiation.Error);
                return TunnelConnectionResult.Failed(ReasonCodes.Handshake.NoiseHandshakeFailed);
            }

            var hello = TunnelPacket.Create(
                TunnelMessageType.ClientHello,
                Guid.NewGuid(),
                0,
                new ClientHelloPayload { Ticket = ticket, NoiseMessage = initiation.MessageToSend }.ToBytes());

            // The timeout covers the send and every read for this endpoint together. Skipped
            // packets do not restart it, and cancelling the caller's token also cancels it.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(_options.HandshakeTimeout);

            try
            {
                _logger?.LogDebug("Sending ClientHello to {Endpoint}", endpoint);
                await transport.SendAsync(hello.ToBytes(), endpoint, timeoutCts.Token).ConfigureAwait(false);

                while (true)
                {
                    var received = await transport.ReceiveAsync(buffer, timeoutCts.Token).ConfigureAwait(false);

                    // Probes, stray packets and packets from other endpoints are skipped.
                    if (!received.RemoteEndPoint.Equals(endpoint)
                        || !TunnelPacket.TryParse(buffer.AsSpan(0, received.BytesReceived), out var packet)
                        || packet == null)
                    {
                        continue;
                    }

                    // A reject stops the search outright; the remaining endpoints are not tried.
                    if (packet.Header.Type == TunnelMessageType.ServerReject)
                    {
                        reasonCode = ServerRejectPayload.TryParse(packet.Payload.Span, out var reject) && reject != null
                            ? reject.ReasonCode
                            : ReasonCodes.Handshake.MalformedMessage;
                        _logger?.LogWarning("Gateway {Endpoint} rejected the connection: {Reason}", endpoint, reasonCode);
                        return TunnelConnectionResult.Failed(reasonCode);
                    }

                    if (packet.Header.Type != TunnelMessageType.ServerHello)
                    {
                        continue;
                    }

                    var completion = handshake.ProcessMessage(ServerHelloPayload.Parse(packet.Payload.Span).NoiseMessage);
                    // Both ciphers are required, since the session needs one for each direction.
                    if (!completion.Success || completion.SendCipher == null || completion.ReceiveCipher == null)
                    {
                        _logger?.LogWarning("Noise handshake with {Endpoint} failed: {Error}", endpoint, completion.Error);
                        return TunnelConnectionResult.Failed(ReasonCodes.Handshake.NoiseHandshakeFailed);
                    }

                    // The session takes the ID the gateway chose, carried in the ServerHello header.
                    _session = new TunnelSession(
                        packet.Header.SessionId,
                        transport,
                        endpoint,
                        completion.SendCipher,
                        completion.ReceiveCipher,
                        _options,
                        _logger,
                        ownsTransport: false);
                    _logger?.LogInformation("Session {SessionId} established with {Endpoint}", _session.SessionId, endpoint);
                    return TunnelConnectionResult.Succeeded(_session);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                _logger?.LogInformation("No handshake answer from {Endpoint} within {Timeout}", endpoint, _options.HandshakeTimeout);
                reasonCode = ReasonCodes.Transport.CandidateTimeout;
            }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                _logger?.LogInformation(ex, "Transport error while connecting to {Endpoint}", endpoint);
                reasonCode = ReasonCodes.Transport.SocketError;
            }
        }

        return TunnelConnectionResult.Failed(reasonCode);
    }

    /// <summary>
    /// Closes and disposes the session this client established; the transport stays with its owner.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the session is closed. It was built with ownsTransport false, so the transport is
        // left open.
        if (_session != null)
        {
            await _session.CloseAsync(ReasonCodes.Close.NormalClose).ConfigureAwait(false);
            _session = null;
        }
    }
}
