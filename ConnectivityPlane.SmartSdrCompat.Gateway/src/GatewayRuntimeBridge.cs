using ConnectivityPlane.Contracts;
using ConnectivityPlane.SmartSdrCompat.Client;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Station end of the runtime UDP channel. The radio's UDP output reaches the operator through
/// <see cref="GatewayVitaMediaBridge"/> and TX audio through <see cref="GatewayTxBridge"/>, so
/// nothing on this side is relayed here: the bridge keeps the channel read and drops what the
/// client sends, logging the runtime port policy's verdict on it.
/// </summary>
public sealed class GatewayRuntimeBridge : IAsyncDisposable
{
    private readonly Guid _sessionId;
    private readonly Guid _leaseId;
    private readonly IRuntimeChannel _channel;
    private readonly FlexRuntimePortPolicy _policy;
    private readonly ILogger<GatewayRuntimeBridge>? _logger;
    private readonly CancellationTokenSource _cts = new();
    private Task? _receiveTask;
    private bool _disposed;

    /// <param name="txGatingPolicy">Not read: TX is gated in <see cref="GatewayTxBridge"/>.</param>
    public GatewayRuntimeBridge(
        Guid sessionId,
        Guid leaseId,
        IRuntimeChannel channel,
        FlexRuntimeConfig config,
        TxGatingPolicy? txGatingPolicy,
        ILogger<GatewayRuntimeBridge>? logger = null)
    {
        _sessionId = sessionId;
        _leaseId = leaseId;
        _channel = channel;
        _policy = new FlexRuntimePortPolicy(config);
        _logger = logger;
    }

    public bool SessionReady { get; set; }

    public void Start()
    {
        _logger?.LogInformation("Runtime bridge for session {SessionId}, lease {LeaseId} started", _sessionId, _leaseId);
        _receiveTask = ReceiveLoopAsync(_cts.Token);
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (await _channel.ReceiveAsync(cancellationToken).ConfigureAwait(false) is { } envelope)
            {
                var reason = SessionReady ? _policy.ValidatePacket(envelope).ReasonCode : ReasonCodes.FlexRuntime.SessionNotReady;
                _logger?.LogDebug("Runtime datagram to port {Port} dropped (reason {Reason})", envelope.DestinationPort, reason);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        await _cts.CancelAsync();
        if (_receiveTask is not null)
            await _receiveTask.ConfigureAwait(false);
        _cts.Dispose();
    }
}
