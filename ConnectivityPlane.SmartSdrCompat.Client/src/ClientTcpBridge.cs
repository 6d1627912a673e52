using ConnectivityPlane.Contracts;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// Client-side TCP bridge that serves the radio's TCP API on a local port and carries each
/// accepted connection over the tunnel's TCP channel.
///
/// Flow: FlexLib → local TCP → Client bridge → tunnel → Gateway → Radio TCP 4992
///       Radio → Gateway → tunnel → Client bridge (address rewriting) → local TCP → FlexLib
/// </summary>
public sealed partial class ClientTcpBridge : IAsyncDisposable
{
    /// <summary>
    /// Radio port named in each Connect message; the gateway opens its radio connection there.
    /// </summary>
    private const int RadioTcpPort = 4992;

    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<Guid, TunnelConnection> _connections = new();
    private readonly ITcpTunnelChannel _channel;
    private readonly FlexTcpConfig _config;
    private readonly ILogger<ClientTcpBridge>? _logger;
    private readonly IPAddress _listenAddress;
    private readonly int _listenPort;
    private readonly TcpPassthroughStats _stats;
    private readonly Lock _statsLock = new();

    private TcpListener? _listener;
    private Task? _acceptTask;
    private Task? _receiveTunnelTask;
    private ClientTcpBridgeState _state = ClientTcpBridgeState.Stopped;
    private bool _txActive;
    private bool _disposed;

    /// <summary>
    /// Address that radio addresses (<c>ip=</c>) are rewritten to; loopback when null.
    /// </summary>
    public IPAddress? LocalNetworkAddress { get; set; }

    /// <summary>
    /// Address advertised in TX stream status; falls back to the rewritten radio address.
    /// </summary>
    public IPAddress? TxStreamAddress { get; set; }

    /// <summary>
    /// Port of the local TX audio listener advertised in TX stream status; 0 keeps the radio's.
    /// </summary>
    public int TxAudioPort { get; set; }

    /// <summary>
    /// Invoked when the radio reports transmit on (true) or off (false).
    /// </summary>
    public Action<bool>? OnTxStateChanged { get; set; }

    /// <summary>Raised with the remote address of each accepted local connection.</summary>
    public event Action<IPAddress>? ClientConnected;

    /// <summary>Raised with the remote address when a local connection ends.</summary>
    public event Action<IPAddress>? ClientDisconnected;

    /// <summary>Current state of the bridge.</summary>
    public ClientTcpBridgeState State => _state;

    /// <summary>Port the listener is bound to; known after Start when the configured port is 0.</summary>
    public int ActualListenPort { get; private set; }

    /// <summary>Statistics for this bridge.</summary>
    public TcpPassthroughStats Stats => _stats;

    /// <summary>Session ID this bridge is associated with.</summary>
    public Guid SessionId { get; }

    /// <summary>
    /// A null config gets the same defaults as the gateway bridge; only its connection timeout
    /// applies on this side.
    /// </summary>
    public ClientTcpBridge(
        Guid sessionId,
        ITcpTunnelChannel channel,
        FlexTcpConfig? config = null,
        ILogger<ClientTcpBridge>? logger = null,
        IPAddress? listenAddress = null,
        int listenPort = RadioTcpPort)
    {
        SessionId = sessionId;
        _channel = channel;
        _config = config ?? new FlexTcpConfig { Enabled = true };
        _logger = logger;
        _listenAddress = listenAddress ?? IPAddress.Any;
        _listenPort = listenPort;
        ActualListenPort = listenPort;
        _stats = new TcpPassthroughStats { SessionId = sessionId };
    }

    /// <summary>
    /// Start listening for local connections and reading the tunnel channel.
    /// </summary>
    public void Start()
    {
        if (_state != ClientTcpBridgeState.Stopped)
        {
            throw new InvalidOperationException($"Cannot start in state {_state}");
        }

        _state = ClientTcpBridgeState.Starting;
        _logger?.LogInformation("Starting client TCP bridge for session {SessionId} on {Address}:{Port}",
            SessionId, _listenAddress, _listenPort);

        try
        {
            _listener = new TcpListener(_listenAddress, _listenPort);
            _listener.Start();
            ActualListenPort = ((IPEndPoint)_listener.LocalEndpoint).Port;

            _receiveTunnelTask = ReceiveTunnelAsync(_cts.Token);
            _acceptTask = AcceptLoopAsync(_cts.Token);

            _state = ClientTcpBridgeState.Running;
            _logger?.LogInformation("Client TCP bridge listening on port {Port}", ActualListenPort);
        }
        catch (SocketException ex)
        {
            _state = ClientTcpBridgeState.Failed;
            _logger?.LogError(ex, "Failed to listen on TCP port {Port}", _listenPort);
            throw new InvalidOperationException(
                $"Failed to listen on TCP port {_listenPort}: {ex.Message}", ex);
        }
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener!.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex)
            {
                _logger?.LogWarning("TCP accept failed: {Error}", ex.Message);
                continue;
            }

            client.NoDelay = true;
            var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            if (remote.IsIPv4MappedToIPv6)
                remote = remote.MapToIPv4();

            // One tunnel connection per local connection, keyed by a new id.
            var connection = new TunnelConnection(Guid.NewGuid(), client, remote);
            _connections[connection.Id] = connection;
            using (_statsLock.EnterScope())
            {
                _stats.TotalConnections++;
                _stats.ActiveConnections++;
            }

            _logger?.LogInformation("Local TCP client {Remote} connected, tunnel connection {ConnectionId}",
                remote, connection.Id);
            ClientConnected?.Invoke(remote);

            connection.PumpTask = PumpLocalAsync(connection, cancellationToken);
        }
    }

    /// <summary>
    /// Opens the tunnel connection, then carries the local program's bytes up the tunnel until
    /// either side closes.
    /// </summary>
    private async Task PumpLocalAsync(TunnelConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            await _channel.SendConnectAsync(connection.Id, RadioTcpPort, cancellationToken).ConfigureAwait(false);

            // The gateway answers Connected once its radio connection is open; Disconnected or
            // Error refuse it.
            if (!await connection.Opened.Task.WaitAsync(_config.ConnectionTimeout, cancellationToken).ConfigureAwait(false))
                return;

            var buffer = new byte[8192];
            while (true)
            {
                var read = await connection.Stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    break;

                await _channel.SendDataAsync(connection.Id, buffer.AsSpan(0, read).ToArray(), cancellationToken).ConfigureAwait(false);
                using (_statsLock.EnterScope())
                    _stats.TotalBytesSent += read;
            }
        }
        catch (TimeoutException)
        {
            _logger?.LogWarning("No answer from gateway for tunnel connection {ConnectionId}", connection.Id);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
        {
            _logger?.LogDebug("Tunnel connection {ConnectionId} ended: {Error}", connection.Id, ex.Message);
        }
        finally
        {
            await CloseConnectionAsync(connection).ConfigureAwait(false);
        }
    }

    private async Task ReceiveTunnelAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpTunnelMessage? message;
            try
            {
                message = await _channel.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Null marks the end of the channel; every local connection is closed with it.
            if (message is null)
            {
                _logger?.LogDebug("TCP channel returned null, stopping receive loop");
                break;
            }

            if (!_connections.TryGetValue(message.ConnectionId, out var connection))
                continue;

            try
            {
                switch (message.Type)
                {
                    case TcpTunnelMessageType.Connected:
                        connection.Opened.TrySetResult(true);
                        break;
                    case TcpTunnelMessageType.Data:
                        await WriteToLocalAsync(connection, message.Data, cancellationToken).ConfigureAwait(false);
                        break;
                    case TcpTunnelMessageType.Disconnected:
                    case TcpTunnelMessageType.Error:
                        _logger?.LogInformation("Gateway closed tunnel connection {ConnectionId} ({Type}, reason {ReasonCode})",
                            connection.Id, message.Type, message.ReasonCode);
                        CloseFromGateway(connection);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug("Failed to deliver to local TCP client {Remote}: {Error}", connection.RemoteAddress, ex.Message);
                CloseFromGateway(connection);
            }
        }

        // When the channel itself ended, no gateway is left to answer; on stop, StopAsync closes
        // the connections and tells the gateway.
        if (!cancellationToken.IsCancellationRequested)
        {
            foreach (var connection in _connections.Values)
                CloseFromGateway(connection);
        }
    }

    /// <summary>
    /// Hands whole lines from the radio to the local program, with the radio's addresses
    /// rewritten; a partial line waits for the rest.
    /// </summary>
    private async Task WriteToLocalAsync(TunnelConnection connection, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        using (_statsLock.EnterScope())
            _stats.TotalBytesReceived += data.Length;

        var lines = connection.Lines.Append(data.Span);
        if (lines.Length == 0)
            return;

        var output = new StringBuilder();
        foreach (var line in lines)
            output.Append(RewriteRadioLine(line)).Append('\n');

        await connection.Stream.WriteAsync(Encoding.Latin1.GetBytes(output.ToString()), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Points the radio's addresses at this machine: <c>ip=</c> becomes the local address, and in
    /// TX stream status <c>ip=</c>/<c>port=</c> become the TX listener's. An interlock status
    /// line reports transmit on or off.
    /// </summary>
    private string RewriteRadioLine(string line)
    {
        var localAddress = (LocalNetworkAddress ?? IPAddress.Loopback).ToString();

        if (TxStreamRegex().IsMatch(line))
        {
            var txAddress = TxStreamAddress?.ToString() ?? localAddress;
            line = IpValueRegex().Replace(line, txAddress);
            if (TxAudioPort > 0)
                line = PortValueRegex().Replace(line, TxAudioPort.ToString());
        }
        else
        {
            line = IpValueRegex().Replace(line, localAddress);
        }

        var interlock = InterlockStateRegex().Match(line);
        if (interlock.Success)
        {
            var transmitting = interlock.Groups[1].Value.Equals("TRANSMITTING", StringComparison.OrdinalIgnoreCase);
            if (transmitting != _txActive)
            {
                _txActive = transmitting;
                _logger?.LogInformation("Radio reports TX {State}", transmitting ? "on" : "off");
                OnTxStateChanged?.Invoke(transmitting);
            }
        }

        return line;
    }

    private void CloseFromGateway(TunnelConnection connection)
    {
        connection.ClosedByGateway = true;
        connection.Opened.TrySetResult(false);
        connection.Client.Dispose();
    }

    private async Task CloseConnectionAsync(TunnelConnection connection)
    {
        if (!_connections.TryRemove(connection.Id, out _))
            return;

        connection.Opened.TrySetResult(false);
        connection.Client.Dispose();

        // A close from the local side is passed on, so the gateway closes its radio connection.
        if (!connection.ClosedByGateway && _channel.IsConnected)
        {
            try
            {
                await _channel.SendDisconnectAsync(connection.Id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogDebug("Failed to send disconnect for {ConnectionId}: {Error}", connection.Id, ex.Message);
            }
        }

        using (_statsLock.EnterScope())
            _stats.ActiveConnections--;

        _logger?.LogInformation("Local TCP client {Remote} disconnected", connection.RemoteAddress);
        ClientDisconnected?.Invoke(connection.RemoteAddress);
    }

    /// <summary>
    /// Stop the TCP bridge and close every local connection.
    /// </summary>
    public async Task StopAsync()
    {
        if (_state == ClientTcpBridgeState.Stopped)
        {
            return;
        }

        _state = ClientTcpBridgeState.Stopping;
        _logger?.LogInformation("Stopping client TCP bridge");

        await _cts.CancelAsync();
        _listener?.Stop();

        if (_acceptTask != null)
            await _acceptTask.ConfigureAwait(false);

        var connections = _connections.Values.ToArray();
        foreach (var connection in connections)
            connection.Client.Dispose();
        await Task.WhenAll(connections.Select(c => c.PumpTask ?? Task.CompletedTask)).ConfigureAwait(false);

        if (_receiveTunnelTask != null)
            await _receiveTunnelTask.ConfigureAwait(false);

        _listener = null;
        _state = ClientTcpBridgeState.Stopped;
        _logger?.LogInformation("Client TCP bridge stopped");
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        await StopAsync();
        _cts.Dispose();
    }

    /// <summary>Stream status of a TX audio stream, whose address the program sends TX audio to.</summary>
    [GeneratedRegex(@"\bstream\s+0x[0-9A-Fa-f]+\s+type=(?:remote_audio_tx|dax_tx)\b", RegexOptions.IgnoreCase)]
    private static partial Regex TxStreamRegex();

    [GeneratedRegex(@"(?<=\bip=)\d{1,3}(?:\.\d{1,3}){3}\b")]
    private static partial Regex IpValueRegex();

    [GeneratedRegex(@"(?<=\bport=)\d+\b")]
    private static partial Regex PortValueRegex();

    [GeneratedRegex(@"\binterlock\b.*?\bstate=(\w+)", RegexOptions.IgnoreCase)]
    private static partial Regex InterlockStateRegex();

    /// <summary>A local connection and its tunnel connection id.</summary>
    private sealed class TunnelConnection(Guid id, TcpClient client, IPAddress remoteAddress)
    {
        public Guid Id { get; } = id;
        public TcpClient Client { get; } = client;
        public NetworkStream Stream { get; } = client.GetStream();
        public IPAddress RemoteAddress { get; } = remoteAddress;

        /// <summary>Completes true on Connected, false when the gateway refuses or closes.</summary>
        public TaskCompletionSource<bool> Opened { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>The radio's text cut into lines; used only by the tunnel loop.</summary>
        public TcpLineBuffer Lines { get; } = new();

        public bool ClosedByGateway { get; set; }
        public Task? PumpTask { get; set; }
    }
}
