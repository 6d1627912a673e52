using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ConnectivityPlane.SmartSdrCompat.Gateway;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Orchestration;

/// <summary>
/// Broadcasts a Flex radio discovery packet on the client's local LAN.
/// This makes the remote radio appear as a local "Flex" in SmartSDR's discovery list.
/// </summary>
public sealed class LocalDiscoveryBroadcaster : IAsyncDisposable
{
    public const int DiscoveryPort = 4992;
    public static readonly TimeSpan BroadcastInterval = TimeSpan.FromSeconds(3);

    private readonly ILogger<LocalDiscoveryBroadcaster>? _logger;
    private CancellationTokenSource _cts = new();
    private UdpClient? _socket;
    private Task? _broadcastTask;
    /// <summary>
    /// A byte wraps 255 to 0. Since 256 is a multiple of 16, the 4-bit header count still runs 15
    /// to 0 without a jump.
    /// </summary>
    private byte _packetCount;
    private bool _disposed;

    /// <summary>
    /// Radio info to advertise. Must be set before calling Start().
    /// </summary>
    public LocalRadioInfo? RadioInfo { get; set; }

    /// <summary>
    /// The LAN IP address to put in the discovery packet.
    /// We advertise ourselves (the client) as a Flex radio.
    /// </summary>
    public IPAddress? LocalNetworkAddress { get; set; }

    /// <summary>
    /// Port advertised in the discovery packet.
    /// </summary>
    public int AdvertisedPort { get; set; } = DiscoveryPort;
    /// <summary>
    /// Counts rounds, each of two datagrams. It also counts rounds where a send error was
    /// swallowed.
    /// </summary>
    public long PacketsSent { get; private set; }
    public bool IsRunning => _broadcastTask != null && !_broadcastTask.IsCompleted;

    public LocalDiscoveryBroadcaster(ILogger<LocalDiscoveryBroadcaster>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Start broadcasting discovery packets.
    /// </summary>
    public void Start()
    {
        // StopAsync clears the task and replaces the cancelled _cts, so a later Start runs a new
        // loop.
        if (_broadcastTask != null)
            throw new InvalidOperationException("Already running");

        if (RadioInfo == null)
            throw new InvalidOperationException("RadioInfo must be set before starting");

        if (LocalNetworkAddress == null)
            throw new InvalidOperationException("LocalNetworkAddress must be set before starting");

        _logger?.LogInformation("Starting local discovery broadcaster for {Model} ({Serial}) on {IP}:{Port}",
            RadioInfo.Model,
            RadioInfo.SerialNumber,
            LocalNetworkAddress,
            AdvertisedPort);

        // Left unbound; the OS picks a source port on the first send.
        _socket = new UdpClient();
        _socket.EnableBroadcast = true;

        _broadcastTask = BroadcastLoopAsync(_cts.Token);
    }

    private async Task BroadcastLoopAsync(CancellationToken cancellationToken)
    {
        // Initial burst: send several packets quickly so SmartSDR sees us on startup
        await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);

        // The first packet goes out after 500 ms, then five are sent 200 ms apart, so the fifth
        // lands near 1.3 s plus send time. After that one goes every 3 s. The 500 ms delay is
        // outside any try: a stop during it ends the task with OperationCanceledException, which
        // StopAsync catches.
        for (var i = 0; i < 5 && !cancellationToken.IsCancellationRequested; i++)
        {
            try
            {
                await BroadcastOnceAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during initial discovery burst");
            }

            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(200), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // Then settle into the regular interval
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await BroadcastOnceAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error broadcasting discovery packet");
            }

            try
            {
                await Task.Delay(BroadcastInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task BroadcastOnceAsync(CancellationToken cancellationToken)
    {
        // Returns silently, which also covers a round racing with StopAsync nulling the socket.
        if (RadioInfo == null || LocalNetworkAddress == null || _socket == null)
            return;

        // Rebuilt each round, so changes to RadioInfo, address or port show in the next packet and
        // the header count advances.
        var packet = BuildVita49DiscoveryPacket(RadioInfo, LocalNetworkAddress.ToString(), AdvertisedPort);

        // Send to broadcast address (255.255.255.255)
        await SendPacketAsync(packet, new IPEndPoint(IPAddress.Broadcast, DiscoveryPort), cancellationToken).ConfigureAwait(false);

        // Also send directly to localhost on port 4992 - this handles the case where
        // SmartSDR is running on the same machine as us
        await SendPacketAsync(packet, new IPEndPoint(IPAddress.Loopback, DiscoveryPort), cancellationToken).ConfigureAwait(false);

        PacketsSent++;

        // At a 3 s interval this is roughly every 50 minutes.
        if (PacketsSent % 1000 == 0)
        {
            _logger?.LogDebug("Discovery broadcast: {Count} packets sent", PacketsSent);
        }
    }

    private async Task SendPacketAsync(byte[] packet, IPEndPoint endpoint, CancellationToken cancellationToken)
    {
        if (_socket == null)
            return;

        try
        {
            // Other socket errors propagate to the loop, which logs them and keeps broadcasting.
            await _socket.SendAsync(packet, endpoint, cancellationToken).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // Socket was disposed, this is expected during shutdown
            _logger?.LogDebug("Discovery socket disposed during broadcast");
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.HostUnreachable ||
                                         ex.SocketErrorCode == SocketError.NetworkUnreachable ||
                                         ex.ErrorCode == 65) // EHOSTUNREACH on macOS
        {
            // Network unreachable - this is common on VPN-only networks
            _logger?.LogDebug("Network unreachable during discovery broadcast to {Endpoint}: {Error}", endpoint, ex.Message);
        }
    }

    /// <summary>
    /// Build a Flex VITA-49 discovery packet (<see cref="FlexDiscoveryPacket.Build"/>) for the radio.
    /// </summary>
    private byte[] BuildVita49DiscoveryPacket(LocalRadioInfo radio, string advertiseIp, int port)
    {
        // Incremented after use, so the first packet carries count 0.
        return FlexDiscoveryPacket.Build(radio.Model, radio.SerialNumber, radio.FirmwareVersion, radio.Nickname,
            radio.Status, radio.MaxClients, radio.ActiveClients, advertiseIp, port, _packetCount++);
    }

    public async Task StopAsync()
    {
        if (_broadcastTask == null)
            return;

        _logger?.LogInformation("Stopping local discovery broadcaster");

        // Cancel first and let the loop finish; the socket is disposed only after that, so no send
        // hits a disposed socket from this path.
        await _cts.CancelAsync();

        try
        {
            await _broadcastTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Exception during discovery broadcaster shutdown");
        }

        _socket?.Dispose();
        _socket = null;
        _broadcastTask = null;
        _cts.Dispose();
        _cts = new CancellationTokenSource();

        _logger?.LogInformation("Local discovery broadcaster stopped (sent {Count} packets)", PacketsSent);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        await StopAsync();
        // Disposed after StopAsync has awaited the loop that uses this token.
        _cts.Dispose();
    }
}
