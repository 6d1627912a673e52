using ConnectivityPlane.Contracts;
using System.Net;
using System.Net.Sockets;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// Client-side TX bridge lifecycle state.
/// Client-side adaptation to send local UDP datagrams over the multiplexed
/// control transport.
/// </summary>
public enum ClientTxBridgeState
{
    /// <summary>Bridge is stopped.</summary>
    Stopped = 0,

    /// <summary>Waiting for TX authorization event.</summary>
    AwaitingAuthorization = 1,

    /// <summary>TX is authorized — bridge is active.</summary>
    Authorized = 2,

    /// <summary>Authorization was revoked — bridge is blocked.</summary>
    Revoked = 3
}

/// <summary>
/// Client-side TX bridge.
/// Translates local flexlib UDP TX datagrams into control-channel envelopes.
///
/// The client verifies authorization before sending uplink, discards TX before
/// authorization, and enforces port restrictions.
/// </summary>
public sealed class ClientTxBridge : IAsyncDisposable
{
    /// <summary>
    /// Both codes go into blocked stats and validation results; a disabled control transport reuses
    /// the no-authorization code.
    /// </summary>
    private const int NoValidAuthorizationCode = 6440;
    private const int InvalidTxPortCode = 6449;

    private readonly Guid _sessionId;
    private readonly Guid _leaseId;
    private readonly ITxChannel _channel;
    private readonly FlexTxConfig _config;
    private readonly ITxBillingHook _billingHook;
    private readonly TxStreamStats _stats;
    private readonly CancellationTokenSource _cts;
    private readonly System.Threading.Lock _lock;

    private TxAuthorization? _authorization;
    private ClientTxBridgeState _state = ClientTxBridgeState.Stopped;

    /// <summary>Whether control transport TX is supported.</summary>
    public bool ControlTxEnabled { get; set; }

    /// <summary>Whether a runtime channel is available (true UDP).</summary>
    public bool RuntimeChannelActive { get; set; }
    private Task? _receiveTask;

    /// <summary>The local UDP socket used to deliver received datagrams to flexlib.</summary>
    private UdpClient? _localSocket;

    /// <summary>Monotonic counter for billing event sequence numbers.</summary>
    private long _billingSequence;

    /// <summary>Whether TX is currently actively transmitting.</summary>
    private bool _isTxActive;
    public ClientTxBridge(
        Guid sessionId,
        Guid leaseId,
        ITxChannel channel,
        FlexTxConfig? config = null,
        ITxBillingHook? billingHook = null)
    {
        _sessionId = sessionId;
        _leaseId = leaseId;
        _channel = channel;
        _config = config ?? FlexTxConfig.Default;
        _billingHook = billingHook ?? NullTxBillingHook.Instance;
        _stats = new TxStreamStats();
        _cts = new CancellationTokenSource();
        _lock = new System.Threading.Lock();
    }

    /// <summary>Session ID.</summary>
    public Guid SessionId => _sessionId;

    /// <summary>Lease ID.</summary>
    public Guid LeaseId => _leaseId;

    /// <summary>Current bridge state.</summary>
    public ClientTxBridgeState State
    {
        get
        {
            using (_lock.EnterScope())
                return _state;
        }
    }

    /// <summary>Current TX authorization, or null if not authorized.</summary>
    public TxAuthorization? Authorization
    {
        get
        {
            using (_lock.EnterScope())
                return _authorization;
        }
    }

    /// <summary>Whether TX is currently authorized.</summary>
    public bool IsTxAuthorized
    {
        get
        {
            using (_lock.EnterScope())
                return _authorization?.IsValid ?? false;
        }
    }

    /// <summary>TX stream statistics.</summary>
    public TxStreamStats Stats => _stats;

    /// <summary>
    /// Starts the TX bridge. The bridge waits for TX authorization before
    /// accepting any datagrams.
    /// </summary>
    public void Start()
    {
        using (_lock.EnterScope())
        {
            if (_state != ClientTxBridgeState.Stopped)
                throw new InvalidOperationException($"Cannot start from state {_state}");

            _state = ClientTxBridgeState.AwaitingAuthorization;
        }

        // Start listening for incoming TX datagrams from the control channel.
        // These arrive after authorization is granted.
        _receiveTask = ReceiveLoopAsync(_cts.Token);
    }

    /// <summary>
    /// Handles a WAN_TX_AUTHORIZED event from the server.
    /// </summary>
    public async ValueTask GrantAuthorizationAsync(TxAuthorization authorization)
    {
        bool wasNotAuthorized;

        using (_lock.EnterScope())
        {
            // Captured under the lock so that only a transition from no valid authorization to a
            // valid one emits an Authorized billing event; re-granting while valid emits nothing.
            wasNotAuthorized = _authorization is null || !_authorization.IsValid;
            _authorization = authorization;

            // An invalid grant still replaces the stored authorization but leaves the bridge state
            // unchanged.
            if (authorization.IsValid)
            {
                _state = ClientTxBridgeState.Authorized;
            }
        }

        if (wasNotAuthorized && authorization.IsValid)
        {
            await EmitBillingEventAsync(TxBillingEventType.TxEnabled);
        }
    }

    /// <summary>
    /// Handles a WAN_TX_REVOKED event from the server.
    /// </summary>
    public async ValueTask RevokeAuthorizationAsync()
    {
        TxAuthorization? revoked;

        using (_lock.EnterScope())
        {
            // The shared authorization object is mutated in place, so anyone holding the same
            // instance sees it as revoked.
            revoked = _authorization;
            if (revoked is not null)
            {
                revoked.State = TxAuthorizationState.Revoked;
                revoked.StateChangedAt = DateTimeOffset.UtcNow;
            }
            // State becomes Revoked even when no authorization was ever granted.
            _state = ClientTxBridgeState.Revoked;
        }

        // An active transmission is closed with a Stopped event before Revoked, so billing sees
        // the stop first.
        if (_isTxActive)
        {
            _isTxActive = false;
            _stats.RecordTxStop();
            await EmitBillingEventAsync(TxBillingEventType.TxStopped);
        }

        await EmitBillingEventAsync(TxBillingEventType.TxRevoked);
    }

    /// <summary>
    /// Sends a TX datagram through the control channel.
    /// Called when flexlib emits a TX UDP datagram.
    /// Requires client-side authorization and control transport TX to be enabled.
    /// </summary>
    public async ValueTask<TxValidationResult> SendTxPacketAsync(
        UdpDatagramEnvelope envelope,
        CancellationToken cancellationToken = default)
    {
        // Pre-authorization check
        TxAuthorization? auth;
        // Only the reference is read under the lock; validity is checked afterwards on that
        // snapshot.
        using (_lock.EnterScope())
            auth = _authorization;

        // Only the missing-authorization path emits a Blocked billing event; transport and port
        // rejections just count in stats.
        if (auth is null || !auth.IsValid)
        {
            _stats.RecordBlocked(NoValidAuthorizationCode);
            await EmitBlockedEventAsync(NoValidAuthorizationCode, "No valid authorization");
            return TxValidationResult.Invalid(NoValidAuthorizationCode, "No valid TX authorization");
        }

        // Client-side: verify control transport TX is enabled
        if (!ControlTxEnabled)
        {
            _stats.RecordBlocked(NoValidAuthorizationCode);
            return TxValidationResult.Invalid(NoValidAuthorizationCode, "Control transport TX not enabled");
        }

        // Client-side port validation
        if (!_config.UseDynamicPorts && (_config.AllowedPorts?.Contains(envelope.DestinationPort) != true))
        {
            _stats.RecordBlocked(InvalidTxPortCode);
            return TxValidationResult.Invalid(
                InvalidTxPortCode,
                $"Port {envelope.DestinationPort} not allowed");
        }
        else if (_config.UseDynamicPorts &&
                 (envelope.DestinationPort < _config.PortRangeStart ||
                  envelope.DestinationPort > _config.PortRangeEnd))
        {
            _stats.RecordBlocked(InvalidTxPortCode);
            return TxValidationResult.Invalid(
                InvalidTxPortCode,
                $"Port {envelope.DestinationPort} not allowed");
        }

        // Track TX start transition
        if (!_isTxActive)
        {
            _isTxActive = true;
            _stats.RecordTxStart();
            await EmitBillingEventAsync(TxBillingEventType.TxStarted);
        }

        // Send through control channel
        await _channel.SendAsync(envelope, cancellationToken);
        // Stats are recorded only after the channel send completes without throwing.
        _stats.RecordSent(envelope.Payload.Length);

        return TxValidationResult.Valid();
    }

    /// <summary>
    /// Records a TX idle/stop event (called by app layer when SmartSDR stops TX).
    /// </summary>
    public async ValueTask NotifyTxStoppedAsync()
    {
        // Repeated stop notifications are ignored while already idle.
        if (_isTxActive)
        {
            _isTxActive = false;
            _stats.RecordTxStop();
            await EmitBillingEventAsync(TxBillingEventType.TxStopped);
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        // The loop ends on cancellation or when the channel returns null.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var envelope = await _channel.ReceiveAsync(cancellationToken);
                if (envelope is null)
                    break;

                // Only forward if authorized
                if (!IsTxAuthorized)
                    continue;

                // Inject into local UDP socket for flexlib to consume
                if (_localSocket is not null && envelope.DestinationAddress is not null)
                {
                    var endpoint = new IPEndPoint(envelope.DestinationAddress, envelope.DestinationPort);
                    await _localSocket.SendAsync(
                        envelope.Payload,
                        endpoint,
                        cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                // A failed receive or local send loses this datagram only; forwarding goes on.
            }
        }
    }

    /// <summary>
    /// Emits a billing event.
    /// </summary>
    private async ValueTask EmitBillingEventAsync(TxBillingEventType eventType)
    {
        // Authorization is read through the locked property; the sequence number is incremented
        // atomically so concurrent events get distinct, increasing numbers.
        var auth = Authorization;
        var evt = new TxBillingEvent
        {
            SessionId = _sessionId,
            LeaseId = _leaseId,
            AuthorizationId = auth?.AuthorizationId,
            EventType = eventType,
            Callsign = auth?.Callsign,
            Stats = _stats.GetSnapshot(),
            SequenceNumber = System.Threading.Interlocked.Increment(ref _billingSequence)
        };

        await _billingHook.OnTxBillingEventAsync(evt);
    }

    /// <summary>
    /// Emits a blocked event for metered time.
    /// </summary>
    private async ValueTask EmitBlockedEventAsync(int reasonCode, string? detail)
    {
        var auth = Authorization;
        var evt = new TxBillingEvent
        {
            SessionId = _sessionId,
            LeaseId = _leaseId,
            AuthorizationId = auth?.AuthorizationId,
            EventType = TxBillingEventType.TxBlocked,
            Callsign = auth?.Callsign,
            BlockReasonCode = reasonCode,
            BlockDetail = detail,
            Stats = _stats.GetSnapshot(),
            SequenceNumber = System.Threading.Interlocked.Increment(ref _billingSequence)
        };

        await _billingHook.OnTxBillingEventAsync(evt);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the receive loop exits before the local socket and token source are
        // disposed.
        await _cts.CancelAsync();
        if (_receiveTask is not null)
        {
            try { await _receiveTask; }
            catch (OperationCanceledException) { }
        }
        _localSocket?.Dispose();
        _cts.Dispose();
    }
}
