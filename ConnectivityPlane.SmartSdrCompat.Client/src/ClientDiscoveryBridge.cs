using ConnectivityPlane.Contracts;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// Client-side discovery bridge that receives radio announcements from the tunnel
/// and rebroadcasts them locally so FlexLib can discover the remote radio.
/// 
/// Flow: Gateway → tunnel → Client bridge → local UDP broadcast → FlexLib
/// </summary>
public sealed class ClientDiscoveryBridge : IAsyncDisposable
{
    /// <summary>
    /// Port that FlexLib binds to receive announcements, and the destination used when wrapping
    /// local discovery requests.
    /// </summary>
    private const int DiscoveryPort = FlexDiscoveryConfig.DefaultDiscoveryPort;
    /// <summary>
    /// Reason codes returned by the port policy's ValidatePacket; LogValidationFailure maps each
    /// one to its own stats counter.
    /// </summary>
    private const int ReasonUnsupportedPort = ReasonCodes.FlexDiscovery.UnsupportedPort;
    private const int ReasonRateLimited = ReasonCodes.FlexDiscovery.RateLimited;
    private const int ReasonPacketTooLarge = ReasonCodes.FlexDiscovery.PayloadTooLarge;

    private readonly CancellationTokenSource _cts = new();
    private readonly IDiscoveryChannel _channel;
    private readonly FlexDiscoveryConfig _config;
    private readonly FlexDiscoveryPortPolicy _policy;
    private readonly ILogger<ClientDiscoveryBridge>? _logger;
    private readonly FlexDiscoveryStats _stats = new();
    
    private UdpClient? _localSocket;
    private Task? _receiveTunnelTask;
    private ClientDiscoveryBridgeState _state = ClientDiscoveryBridgeState.Stopped;
    private bool _disposed;

    /// <summary>
    /// Current state of the bridge.
    /// </summary>
    public ClientDiscoveryBridgeState State => _state;

    /// <summary>
    /// Statistics for this bridge.
    /// </summary>
    public FlexDiscoveryStats Stats => _stats;

    /// <summary>
    /// Session ID this bridge is associated with.
    /// </summary>
    public Guid SessionId { get; }

    public ClientDiscoveryBridge(
        Guid sessionId,
        IDiscoveryChannel channel,
        FlexDiscoveryConfig? config = null,
        ILogger<ClientDiscoveryBridge>? logger = null)
    {
        // A null config falls back to FlexDiscoveryConfig.Default, and the port policy is always
        // built from the resolved config.
        SessionId = sessionId;
        _channel = channel;
        _config = config ?? FlexDiscoveryConfig.Default;
        _policy = new FlexDiscoveryPortPolicy(_config);
        _logger = logger;
    }

    /// <summary>
    /// Start the discovery bridge.
    /// </summary>
    public void Start()
    {
        // Start runs only from Stopped; a failed bridge cannot be restarted and needs a new instance.
        if (_state != ClientDiscoveryBridgeState.Stopped)
        {
            throw new InvalidOperationException($"Cannot start in state {_state}");
        }

        _state = ClientDiscoveryBridgeState.Starting;
        _logger?.LogInformation("Starting client discovery bridge for session {SessionId}", SessionId);

        try
        {
            // Create local UDP socket on ephemeral port for sending received announcements
            // NOTE: We use an ephemeral port (port 0) instead of binding to 4992 because
            // FlexLib needs to bind to port 4992 to receive the announcements we send.
            // Windows doesn't allow two sockets to bind to the same port even with
            // SO_REUSEADDR (unlike Linux/Mac).
            _localSocket = new UdpClient(0)
            {
                EnableBroadcast = true
            };

            // Start tunnel receive loop only (we only relay received announcements, not discovery requests)
            _receiveTunnelTask = ReceiveTunnelAsync(_cts.Token);

            // Running is set as soon as the loop task exists; a later fault inside the loop is
            // logged there and does not change the state.
            _state = ClientDiscoveryBridgeState.Running;
            _logger?.LogInformation("Client discovery bridge started (ephemeral port for tunnel relay)");
        }
        catch (SocketException ex)
        {
            // Only socket creation failures land here; the state stays Failed, and StopAsync can
            // still be called to cancel and clean up.
            _state = ClientDiscoveryBridgeState.Failed;
            _logger?.LogError(ex, "Failed to create discovery socket");
            throw new InvalidOperationException(
                $"Failed to create discovery socket: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Not started by Start, so nothing forwards local discovery requests into the tunnel; kept for
    /// the request direction.
    /// </summary>
    private async Task ReceiveLocalAsync(CancellationToken cancellationToken)
    {
        // Returns at once when called before Start has created the socket.
        if (_localSocket == null) return;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var result = await _localSocket.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                
                // Validate packet
                var reasonCode = _policy.ValidatePacket(
                    DiscoveryPort,
                    result.Buffer.Length);

                // Any nonzero result rejects the packet; zero means it passed every check.
                if (reasonCode != 0)
                {
                    LogValidationFailure(reasonCode, result.RemoteEndPoint);
                    // A rejected packet is dropped and the loop keeps reading, so one bad datagram
                    // never stops the bridge.
                    continue;
                }

                // Create envelope
                var envelope = UdpDatagramEnvelope.CreateDiscoveryRequest(
                    SessionId,
                    result.RemoteEndPoint,
                    new IPEndPoint(IPAddress.Broadcast, DiscoveryPort),
                    result.Buffer);

                // Send through tunnel
                await _channel.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
                
                _stats.RequestsForwarded++;
                _stats.LastActivity = DateTimeOffset.UtcNow;
                
                _logger?.LogDebug("Forwarded discovery request from {Endpoint}, {Bytes} bytes",
                    result.RemoteEndPoint, result.Buffer.Length);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop; every other exception is logged and the loop
                // continues with the next datagram.
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error receiving local discovery packet");
            }
        }
    }

    private async Task ReceiveTunnelAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var envelope = await _channel.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                
                // A null envelope means the channel has nothing more to give, for example after
                // cancellation; the loop ends without an error.
                if (envelope == null)
                {
                    _logger?.LogDebug("Discovery channel returned null, stopping receive loop");
                    break;
                }

                // Counted before filtering, so AnnouncementsReceived includes packets that are
                // later dropped for their port.
                _stats.AnnouncementsReceived++;
                _stats.LastActivity = DateTimeOffset.UtcNow;

                // Validate port
                if (!_policy.IsPortAllowed(envelope.DestinationPort))
                {
                    _stats.PacketsPortFiltered++;
                    _logger?.LogWarning("Received announcement for unsupported port {Port}",
                        envelope.DestinationPort);
                    // Filtered packets are never sent on the local network.
                    continue;
                }

                // Rebroadcast locally so FlexLib can discover
                
                if (_config.EnableLocalBroadcast && _localSocket != null)
                {
                    // Subnet broadcast uses the announced destination address, otherwise the global broadcast address
                    var endpoint = _config.UseSubnetBroadcast
                        ? new IPEndPoint(envelope.DestinationAddress, envelope.DestinationPort)
                        : new IPEndPoint(IPAddress.Broadcast, envelope.DestinationPort);
                    // Sent from the ephemeral socket; FlexLib sees the packet arrive on its bound
                    // port from a random source port.
                    await _localSocket.SendAsync(envelope.Payload, endpoint, cancellationToken)
                        .ConfigureAwait(false);
                    
                    _stats.AnnouncementsRebroadcast++;
                    // Logs only every 1000th rebroadcast, for example at 1000, 2000 and 3000, to
                    // keep debug output small under steady traffic.
                    if (_stats.AnnouncementsRebroadcast % 1000 == 0)
                    {
                        _logger?.LogDebug("Discovery: {Count} packets rebroadcast", _stats.AnnouncementsRebroadcast);
                    }
                }
                else
                {
                    // Logged for every announcement while broadcast is off or after StopAsync has
                    // cleared the socket.
                    _logger?.LogWarning("Not rebroadcasting announcement (EnableLocalBroadcast={Enabled}, Socket={HasSocket})",
                        _config.EnableLocalBroadcast, _localSocket != null);
                }
            }
            catch (OperationCanceledException)
            {
                // A send that is cancelled during shutdown ends here instead of being logged as an
                // error.
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error processing tunnel announcement");
            }
        }
    }

    private void LogValidationFailure(int reasonCode, IPEndPoint source)
    {
        switch (reasonCode)
        {
            case ReasonRateLimited:
                _stats.PacketsRateLimited++;
                _logger?.LogDebug("Rate limited discovery packet from {Endpoint}", source);
                break;
            case ReasonPacketTooLarge:
                _stats.PacketsSizeFiltered++;
                _logger?.LogWarning("Oversized discovery packet from {Endpoint}", source);
                break;
            case ReasonUnsupportedPort:
                _stats.PacketsPortFiltered++;
                _logger?.LogWarning("Discovery packet on unsupported port from {Endpoint}", source);
                break;
            default:
                _logger?.LogWarning("Discovery packet validation failed: {ReasonCode} from {Endpoint}",
                    reasonCode, source);
                break;
        }
    }

    /// <summary>
    /// Stop the discovery bridge.
    /// </summary>
    public async Task StopAsync()
    {
        // A bridge that never started has no task or socket to release, so Stop does nothing and
        // the state stays Stopped.
        if (_state == ClientDiscoveryBridgeState.Stopped)
        {
            return;
        }

        _state = ClientDiscoveryBridgeState.Stopping;
        _logger?.LogInformation("Stopping client discovery bridge");

        // The token must be cancelled before awaiting the loop, or the await would block on a
        // pending receive.
        await _cts.CancelAsync();
        
        if (_receiveTunnelTask != null)
        {
            try { await _receiveTunnelTask.ConfigureAwait(false); } 
            catch (OperationCanceledException) { }
        }

        // The socket is disposed only after the loop has finished, so the loop never sends on a
        // disposed socket.
        _localSocket?.Dispose();
        _localSocket = null;

        _state = ClientDiscoveryBridgeState.Stopped;
        _logger?.LogInformation("Client discovery bridge stopped");
    }

    public async ValueTask DisposeAsync()
    {
        // Makes repeated DisposeAsync calls harmless; the token source is disposed only after
        // StopAsync has used it.
        if (_disposed) return;
        _disposed = true;

        await StopAsync();
        _cts.Dispose();
    }
}
