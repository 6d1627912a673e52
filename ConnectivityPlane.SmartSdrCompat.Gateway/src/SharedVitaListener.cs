using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// The one UDP socket the radio streams every session's VITA-49 to (sessions pin the radio's
/// <c>client udpport</c> to it). Each datagram goes to every media bridge started on it, which
/// picks what is its own; the socket also sends TX audio to the radio.
/// </summary>
public sealed class SharedVitaListener : IAsyncDisposable
{
    private readonly ILogger<SharedVitaListener>? _logger;
    private readonly IPEndPoint _localEndPoint;
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock _lock = new();
    private ImmutableArray<GatewayVitaMediaBridge> _bridges = [];
    private Task? _receiveTask;
    private bool _disposed;

    /// <param name="logger">Logger.</param>
    /// <param name="localEndPoint">Where to bind: the port the radio is told to stream to.</param>
    public SharedVitaListener(ILogger<SharedVitaListener>? logger, IPEndPoint localEndPoint)
    {
        _logger = logger;
        _localEndPoint = localEndPoint;
    }

    /// <summary>The bound socket; null before <see cref="Start"/>.</summary>
    public UdpClient? Socket { get; private set; }

    public void Start()
    {
        Socket = new UdpClient(_localEndPoint);
        _receiveTask = ReceiveLoopAsync(_cts.Token);
        _logger?.LogInformation("Shared VITA listener on {EndPoint}", Socket.Client.LocalEndPoint);
    }

    internal void Add(GatewayVitaMediaBridge bridge)
    {
        using (_lock.EnterScope())
            _bridges = _bridges.Add(bridge);
    }

    internal void Remove(GatewayVitaMediaBridge bridge)
    {
        using (_lock.EnterScope())
            _bridges = _bridges.Remove(bridge);
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                result = await Socket!.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex)
            {
                _logger?.LogDebug("VITA receive failed: {Error}", ex.Message);
                continue;
            }

            foreach (var bridge in _bridges)
            {
                try
                {
                    await bridge.HandleDatagramAsync(result, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger?.LogDebug("VITA datagram not delivered to a media bridge: {Error}", ex.Message);
                }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        await _cts.CancelAsync();
        Socket?.Dispose();
        if (_receiveTask is not null)
        {
            try { await _receiveTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _cts.Dispose();
    }
}
