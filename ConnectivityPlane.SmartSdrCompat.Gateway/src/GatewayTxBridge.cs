/*
 * Relays TX audio from the operator's channel to the radio. Start records the radio endpoint,
 * creates the bridge's own socket and launches the receive loop. Each envelope is checked by the
 * gating policy against the three status flags. A refused envelope is logged and reported as a
 * TxBlocked billing event; an accepted one is sent from the shared socket if set, else from the
 * own socket. Grant and revoke change the policy's authorization, then report a billing event;
 * every event gets the next sequence number.
 */
using System.Net;
using System.Net.Sockets;
using ConnectivityPlane.Contracts;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Station side of TX audio: each envelope from the operator passes the <see cref="TxGatingPolicy"/>
/// (lease, RX, billing, the session's <see cref="TxAuthorization"/>, port, size, rate) and its
/// payload goes to the radio, from the shared VITA socket when there is one.
/// </summary>
public sealed class GatewayTxBridge : IAsyncDisposable
{
    private readonly Guid _sessionId;
    private readonly Guid _leaseId;
    private readonly ITxChannel _channel;
    private readonly TxGatingPolicy _policy;
    private readonly ITxBillingHook _billingHook;
    private readonly ILogger<GatewayTxBridge>? _logger;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set only in Start; each send goes to this endpoint.
    /// </summary>
    private IPEndPoint? _radioEndpoint;
    /// <summary>
    /// Volatile because SetSharedSocket can swap it while the loop runs, so the next send uses the
    /// newest socket.
    /// </summary>
    private volatile UdpClient? _sharedSocket;
    /// <summary>
    /// Created in Start even when a shared socket is given, so a send always has a fallback. Only
    /// this socket is disposed by the bridge.
    /// </summary>
    private UdpClient? _ownSocket;
    private Task? _receiveTask;
    /// <summary>
    /// Incremented atomically per event, so the first event carries 1.
    /// </summary>
    private long _billingSequence;
    private bool _disposed;

    public GatewayTxBridge(
        Guid sessionId,
        Guid leaseId,
        ITxChannel channel,
        FlexTxConfig config,
        ITxBillingHook? billingHook = null,
        ILogger<GatewayTxBridge>? logger = null)
    {
        _sessionId = sessionId;
        _leaseId = leaseId;
        _channel = channel;
        _policy = new TxGatingPolicy(config);
        // A missing hook becomes the null hook, so EmitAsync never checks for null.
        _billingHook = billingHook ?? NullTxBillingHook.Instance;
        _logger = logger;
    }

    /// <summary>
    /// These flags start false and are read fresh for each packet, so a change applies from the
    /// next packet on.
    /// </summary>
    public bool LeaseActive { get; set; }
    public bool RxChannelsActive { get; set; }
    public bool BillingAllowsTx { get; set; }

    /// <summary>
    /// Starts relaying to the radio, from <paramref name="sharedSocket"/> when given, else from a
    /// socket of the bridge's own until <see cref="SetSharedSocket"/> hands one over.
    /// </summary>
    public void Start(IPEndPoint radioEndpoint, UdpClient? sharedSocket)
    {
        _radioEndpoint = radioEndpoint;
        _sharedSocket = sharedSocket;
        // Uses the radio's address family, so an IPv4 or IPv6 radio can be reached.
        _ownSocket = new UdpClient(radioEndpoint.AddressFamily);
        _receiveTask = ReceiveLoopAsync(_cts.Token);
        _logger?.LogInformation("Gateway TX bridge for session {SessionId} sending to {Radio}", _sessionId, radioEndpoint);
    }

    /// <summary>TX then leaves from this socket, so the radio's answers reach the media path.</summary>
    public void SetSharedSocket(UdpClient? socket) => _sharedSocket = socket;

    public async ValueTask GrantAuthorizationAsync(TxAuthorization authorization)
    {
        // The authorization is set before the event, so the event carries its AuthorizationId.
        _policy.SetAuthorization(authorization);
        _logger?.LogInformation("TX authorized for session {SessionId} ({Callsign})", _sessionId, authorization.Callsign);
        await EmitAsync(TxBillingEventType.TxEnabled).ConfigureAwait(false);
    }

    public async ValueTask RevokeAuthorizationAsync(string reason)
    {
        // The event is emitted after revoking, so it reads the policy's authorization as it stands
        // then.
        _policy.RevokeAuthorization();
        _logger?.LogWarning("TX authorization revoked for session {SessionId}: {Reason}", _sessionId, reason);
        await EmitAsync(TxBillingEventType.TxRevoked).ConfigureAwait(false);
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var envelope = await _channel.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                // A null envelope means the channel has no more input, so the loop ends.
                if (envelope is null)
                    break;

                var result = _policy.ValidatePacket(envelope, LeaseActive, RxChannelsActive, BillingAllowsTx);
                if (!result.IsValid)
                {
                    _logger?.LogWarning("TX packet refused for session {SessionId}: {ReasonCode} {Detail}",
                        _sessionId, result.ReasonCode, result.Detail);
                    await EmitAsync(TxBillingEventType.TxBlocked, result).ConfigureAwait(false);
                    continue;
                }

                // Never null here, because the loop starts only from Start, after the own socket
                // exists.
                var socket = _sharedSocket ?? _ownSocket!;
                await socket.SendAsync(envelope.Payload, _radioEndpoint, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from DisposeAsync ends the loop quietly, so the awaiting task
                // completes without a fault.
                break;
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                // A failed send, including one from a socket disposed elsewhere, drops only that
                // packet; the loop goes on.
                _logger?.LogDebug("TX send to radio failed: {Error}", ex.Message);
            }
        }
    }

    private async ValueTask EmitAsync(TxBillingEventType eventType, TxValidationResult? refusal = null)
    {
        try
        {
            await _billingHook.OnTxBillingEventAsync(new TxBillingEvent
            {
                SessionId = _sessionId,
                LeaseId = _leaseId,
                AuthorizationId = _policy.Authorization?.AuthorizationId,
                EventType = eventType,
                BlockReasonCode = refusal?.ReasonCode,
                BlockDetail = refusal?.Detail,
                SequenceNumber = Interlocked.Increment(ref _billingSequence)
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Billing failures are only logged, so they never break the receive loop, a grant or a
            // revoke.
            _logger?.LogWarning(ex, "TX billing event {EventType} failed", eventType);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        // The loop is cancelled and awaited before the own socket is disposed, so no send is still
        // using it. The shared socket is left to its owner.
        await _cts.CancelAsync();
        if (_receiveTask is not null)
            await _receiveTask.ConfigureAwait(false);
        _ownSocket?.Dispose();
        _cts.Dispose();
    }
}
