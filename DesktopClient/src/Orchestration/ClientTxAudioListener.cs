using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.SmartSdrCompat.Client;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Orchestration;

/// <summary>
/// Listens for TX audio UDP packets (VITA-49 with TLV) from SmartSDR on a range of ports
/// and forwards them through the TX pipeline.
/// </summary>
public sealed class ClientTxAudioListener : IAsyncDisposable
{
    private readonly Guid _sessionId;
    private readonly ClientTxBridge _txBridge;
    private readonly FlexTxConfig _config;
    private readonly ILogger<ClientTxAudioListener>? _logger;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Keyed by port, so each port holds at most one socket. FirstBoundPort takes the lowest key
    /// because static ports need not be bound in ascending order.
    /// </summary>
    private readonly Dictionary<int, UdpClient> _localSockets = new(); // Port -> Socket
    private readonly List<Task> _receiveTasks = new();
    private ClientTxAudioListenerState _state;
    private bool _disposed;
    
    // Diagnostic counters
    private long _totalPacketsReceived;
    /// <summary>
    /// Shared by every receive loop, and those run at the same time, so increments go through
    /// Interlocked.
    /// </summary>
    private long _totalPacketsForwarded;
    private DateTime _lastStatsLog = DateTime.UtcNow;

    public ClientTxAudioListenerState State => _state;

    public ClientTxAudioListener(
        Guid sessionId,
        ClientTxBridge txBridge,
        FlexTxConfig? config = null,
        ILogger<ClientTxAudioListener>? logger = null)
    {
        _sessionId = sessionId;
        _txBridge = txBridge;
        _config = config ?? FlexTxConfig.Default;
        _logger = logger;
    }

    public Guid SessionId => _sessionId;

    /// <summary>
    /// Gets the first port we successfully bound to. Used by caller to know where to send UDP_RX.
    /// Returns null if not bound yet.
    /// </summary>
    public int? FirstBoundPort => _localSockets.Count > 0 ? _localSockets.Keys.Min() : null;

    /// <summary>
    /// Local network address to bind to. Should be the client's actual LAN IP.
    /// If null, will bind to 0.0.0.0 (all interfaces).
    /// </summary>
    public IPAddress? LocalNetworkAddress { get; set; }

    /// <summary>
    /// Only valid from Idle. Nothing here sets the state back to Idle, so after Stopped or Failed a
    /// new instance is needed.
    /// </summary>
    public void Start()
    {
        if (_state != ClientTxAudioListenerState.Idle)
            throw new InvalidOperationException($"Cannot start in state {_state}");

        _state = ClientTxAudioListenerState.Starting;

        _logger?.LogInformation("Starting TX audio listener for session {SessionId}", _sessionId);

        try
        {
            // Bind up to the configured number of ports per session
            var targetPortCount = _config.PortsPerSession;

            // Ports are tried in ascending order and a busy port is skipped. The scan stops once
            // PortsPerSession sockets are bound or the range ends. E.g. range 5000-5010, two per
            // session, 5000 busy: binds 5001 and 5002.
            if (_config.UseDynamicPorts)
            {
                // Try dynamic ports from the range
                for (var port = _config.PortRangeStart; port <= _config.PortRangeEnd && _localSockets.Count < targetPortCount; port++)
                {
                    var socket = TryBindToPort(port);
                    if (socket != null)
                    {
                        _localSockets[port] = socket;
                        // The loop starts at once, so packets can be forwarded while the state is
                        // still Starting.
                        _receiveTasks.Add(ReceiveLoopAsync(socket, port, _cts.Token));
                        _logger?.LogInformation("TX audio listener bound to port {Port}", port);
                    }
                }
            }
            else if (_config.AllowedPorts != null)
            {
                // Use static ports (deterministic) first, fall back to dynamic range if needed
                foreach (var port in _config.AllowedPorts)
                {
                    // Checked before binding, so no extra socket is opened once enough are held.
                    if (_localSockets.Count >= targetPortCount)
                        break;

                    var socket = TryBindToPort(port);
                    if (socket != null)
                    {
                        _localSockets[port] = socket;
                        _receiveTasks.Add(ReceiveLoopAsync(socket, port, _cts.Token));
                        _logger?.LogInformation("TX audio listener bound to static port {Port}", port);
                    }
                    else
                    {
                        _logger?.LogWarning("Failed to bind TX audio listener to static port {Port} - may already be in use", port);
                    }
                }
                
                // If we still don't have enough ports, try dynamic range as fallback
                if (_localSockets.Count < targetPortCount)
                {
                    _logger?.LogInformation("Static ports insufficient, falling back to dynamic range {Start}-{End}", 
                        _config.PortRangeStart, _config.PortRangeEnd);
                    
                    for (var port = _config.PortRangeStart; port <= _config.PortRangeEnd && _localSockets.Count < targetPortCount; port++)
                    {
                        var socket = TryBindToPort(port);
                        if (socket != null)
                        {
                            _localSockets[port] = socket;
                            // A fallback socket stands in for a busy static port, so its packets
                            // still name the radio's static TX port.
                            _receiveTasks.Add(ReceiveLoopAsync(socket, port, _cts.Token, _config.AllowedPorts.Min()));
                            _logger?.LogInformation("TX audio listener bound to dynamic port {Port}", port);
                        }
                    }
                }
            }

            // Fewer ports than PortsPerSession is accepted; only zero fails. This is also reached
            // when UseDynamicPorts is false and AllowedPorts is null, since neither branch binds
            // anything then.
            if (_localSockets.Count == 0)
            {
                throw new InvalidOperationException(
                    $"Failed to bind to any TX audio ports. Tried static ports [{string.Join(", ", _config.AllowedPorts ?? new HashSet<int>())}] " +
                    $"and dynamic range {_config.PortRangeStart}-{_config.PortRangeEnd}. Ports may be in use from a previous session.");
            }

            _state = ClientTxAudioListenerState.Running;
            _logger?.LogInformation(
                "TX audio listener started with {PortCount} ports: {Ports}",
                _localSockets.Count,
                string.Join(", ", _localSockets.Keys));
        }
        catch (Exception ex)
        {
            // Rethrown after marking Failed. StopAsync returns early in this state.
            _state = ClientTxAudioListenerState.Failed;
            _logger?.LogError(ex, "Failed to start TX audio listener");
            throw;
        }
    }

    private UdpClient? TryBindToPort(int port)
    {
        Socket? socket = null;
        try
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            
            // Set socket options BEFORE binding
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            
            // Enable SO_REUSEPORT for macOS/BSD (multiple sockets can bind same port)
            // Also needed if client runs multiple instances on same port range
            if (OperatingSystem.IsMacOS())
            {
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, (SocketOptionName)0x0200, true); // SO_REUSEPORT
                    _logger?.LogInformation("SO_REUSEPORT enabled for TX socket on macOS");
                }
                catch (SocketException ex)
                {
                    _logger?.LogWarning("Failed to set SO_REUSEPORT on macOS: {Error}", ex.Message);
                }
            }
            else if (OperatingSystem.IsLinux())
            {
                // Linux also supports SO_REUSEPORT but uses different constant
                try
                {
                    socket.SetRawSocketOption(1, 15, BitConverter.GetBytes(1)); // SOL_SOCKET, SO_REUSEPORT
                    _logger?.LogInformation("SO_REUSEPORT enabled for TX socket on Linux");
                }
                catch (SocketException ex)
                {
                    _logger?.LogWarning("Failed to set SO_REUSEPORT on Linux: {Error}", ex.Message);
                }
            }
            
            // Bind to client's actual LAN IP so SmartSDR can see us in discovery response
            // If not set, fall back to 0.0.0.0
            var bindAddress = LocalNetworkAddress ?? IPAddress.Any;
            var endpoint = new IPEndPoint(bindAddress, port);
            // A bind failure is caught below and becomes null, letting Start move on to the next
            // port.
            socket.Bind(endpoint);
            
            _logger?.LogInformation("TX audio socket bound to {Address}:{Port}", bindAddress, port);
            // The UdpClient takes over the socket, so disposing the client releases the port. The
            // socket it made for itself is released first.
            var client = new UdpClient();
            client.Client.Dispose();
            client.Client = socket;
            return client;
        }
        catch (SocketException ex)
        {
            // Socket creation/binding failed - log and return null
            _logger?.LogWarning("Failed to bind TX socket to {Address}:{Port} - {Error}", 
                LocalNetworkAddress ?? IPAddress.Any, port, ex.Message);
            // Releases the socket when an option or Bind failed, so the port is not left held.
            socket?.Dispose();
            return null;
        }
    }

    private async Task ReceiveLoopAsync(UdpClient socket, int port, CancellationToken cancellationToken, int? radioPort = null)
    {
        _logger?.LogDebug("TX audio receive loop started on port {Port}", port);

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Use a 10s receive timeout so the loop rechecks cancellation regularly
                using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source ends the receive on either stop or the 10 s timeout. The
                // filter below tells them apart by checking the outer token.
                timeoutCancellation.CancelAfter(TimeSpan.FromSeconds(10));

                UdpReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync(timeoutCancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Timeout - this is normal, continue loop
                    continue;
                }
                
                // Increment received counter
                var received = Interlocked.Increment(ref _totalPacketsReceived);
                
                // Log every 1000th packet (or first few for debugging)
                if (received <= 3 || received % 1000 == 0)
                {
                    _logger?.LogInformation(
                        "TX audio packet #{Count} received on port {Port}, size {Size} bytes, from {RemoteEP}",
                        received, port, result.Buffer.Length, result.RemoteEndPoint);
                }

                // Create envelope for TX packet
                var envelope = new UdpDatagramEnvelope
                {
                    Version = 1,
                    SessionId = _sessionId,
                    Direction = UdpDirection.ClientToGateway,
                    SourceAddress = result.RemoteEndPoint.Address,
                    SourcePort = (ushort)result.RemoteEndPoint.Port,
                    DestinationAddress = IPAddress.Any,
                    DestinationPort = (ushort)(radioPort ?? port),
                    Payload = result.Buffer,
                    TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };

                // Forward through TX bridge
                var txResult = await _txBridge.SendTxPacketAsync(envelope, cancellationToken);
                
                // Rejected packets count as received only. Received minus forwarded is therefore
                // blocked plus in-flight packets.
                if (!txResult.IsValid)
                {
                    _logger?.LogWarning(
                        "TX packet #{Count} blocked: {ReasonCode} - {Detail}",
                        received, txResult.ReasonCode, txResult.Detail);
                }
                else
                {
                    // Increment forwarded counter
                    var forwarded = Interlocked.Increment(ref _totalPacketsForwarded);
                    if (forwarded <= 3 || forwarded % 1000 == 0)
                    {
                        _logger?.LogInformation(
                            "TX packet #{Count} forwarded to tunnel ({Size} bytes)",
                            forwarded, envelope.Payload.Length);
                    }
                }
                
                // Log stats periodically
                if ((DateTime.UtcNow - _lastStatsLog).TotalSeconds >= 60)
                {
                    _logger?.LogDebug(
                        "TX audio: {Received} packets received, {Forwarded} forwarded",
                        _totalPacketsReceived, _totalPacketsForwarded);
                    _lastStatsLog = DateTime.UtcNow;
                }
            }
            catch (OperationCanceledException)
            {
                // Also catches cancellation raised by SendTxPacketAsync during stop.
                break;
            }
            catch (Exception ex)
            {
                // The loop keeps running after other errors. The 100 ms pause keeps a persistent
                // socket error from spinning the loop; a stop during it ends the loop.
                _logger?.LogError(ex, "Error receiving TX audio on port {Port}", port);
                
                // Brief delay before retry on error
                await Task.Delay(100, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
        }

        _logger?.LogDebug("TX audio receive loop stopped on port {Port}", port);
    }

    public async Task StopAsync()
    {
        // Only Running proceeds. Idle, Starting and Failed return without touching sockets.
        if (_state != ClientTxAudioListenerState.Running)
            return;

        _state = ClientTxAudioListenerState.Stopping;

        _logger?.LogInformation(
            "Stopping TX audio listener - Total: {Received} packets received, {Forwarded} forwarded",
            _totalPacketsReceived, _totalPacketsForwarded);

        // Cancel the cancellation token to signal threads to stop
        await _cts.CancelAsync();

        // Wait for all receive tasks to complete with timeout
        try
        {
            // Bounded at 2 s. After a timeout the sockets are still disposed below while loops may
            // be running.
            await Task.WhenAll(_receiveTasks)
                .WaitAsync(TimeSpan.FromSeconds(2))
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger?.LogWarning("TX audio listener receive tasks did not complete within timeout");
        }

        // Dispose sockets
        foreach (var socket in _localSockets.Values)
        {
            // Done after cancellation, so loops normally end on the token rather than on a
            // disposed socket.
            socket.Dispose();
        }
        _localSockets.Clear();
        _receiveTasks.Clear();

        _state = ClientTxAudioListenerState.Stopped;
        _logger?.LogInformation("TX audio listener stopped");
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        await StopAsync();
        // Disposed after StopAsync because the receive loops' linked sources depend on this token.
        _cts.Dispose();
    }
}
