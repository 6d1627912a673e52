using System.Collections.Concurrent;
using System.Net;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.SmartSdrCompat.Client;
using DesktopClient.Tunnel;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Orchestration;

/// <summary>
/// Manages SmartSdrCompat client bridges (discovery, runtime, TCP).
/// Coordinates the lifecycle of bridges within a tunnel session.
/// </summary>
public sealed class BridgeManager : IAsyncDisposable
{
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ILogger<BridgeManager>? _logger;

    // SmartSdrCompat client bridges
    private ClientDiscoveryBridge? _discoveryBridge;
    private ClientRuntimeBridge? _runtimeBridge;
    private ClientTcpBridge? _tcpBridge;
    private ClientAudioRxBridge? _audioRxBridge;
    private ClientWaterfallBridge? _waterfallBridge;
    private ClientFFTBridge? _fftBridge;
    private ClientMeterBridge? _meterBridge;
    private ClientTxBridge? _txBridge;
    private ClientTxAudioListener? _txListener;
    private LocalDiscoveryBroadcaster? _localDiscoveryBroadcaster;

    // Tunnel channel adapters
    private DiscoveryChannelAdapter? _discoveryChannel;
    private RuntimeChannelAdapter? _runtimeChannel;
    private TcpChannelAdapter? _tcpChannel;
    private AudioRxChannelAdapter? _audioRxChannel;
    private WaterfallChannelAdapter? _waterfallChannel;
    private FFTChannelAdapter? _fftChannel;
    private MeterChannelAdapter? _meterChannel;
    private TxChannelAdapter? _txChannel;

    // TX audio port pending application (listener starts after TCP bridge)
    private int? _pendingTxAudioPort;

    /// <summary>
    /// Guards only DisposeAsync. The Start methods and StopAsync do not check it.
    /// </summary>
    private bool _disposed;

    // For non-local mode: the actual LAN IP address for TCP client events
    private IPAddress? _localNetworkAddress;

    // For RX forwarding to SmartSDR clients
    private IPAddress? _rxForwardAddress;

    /// <summary>
    /// These are false both when a bridge was never started and when it exists but is not in the
    /// Running state.
    /// </summary>
    public bool IsDiscoveryActive => _discoveryBridge?.State == ClientDiscoveryBridgeState.Running;
    public bool IsRuntimeActive => _runtimeBridge?.State == ClientRuntimeBridgeState.Running;
    public bool IsTcpActive => _tcpBridge?.State == ClientTcpBridgeState.Running;
    public bool IsAudioRxActive => _audioRxBridge?.State == ClientAudioRxBridgeState.Running;
    public bool IsWaterfallActive => _waterfallBridge?.State == ClientWaterfallBridgeState.Running;
    public bool IsFFTActive => _fftBridge?.State == ClientFFTBridgeState.Running;
    public bool IsMeterActive => _meterBridge?.State == ClientMeterBridgeState.Running;
    /// <summary>
    /// This reflects the TX audio listener, not the TX bridge, and not whether transmit is
    /// authorized.
    /// </summary>
    public bool IsTxActive => _txListener?.State == ClientTxAudioListenerState.Running;
    public bool IsLocalDiscoveryActive => _localDiscoveryBroadcaster?.IsRunning ?? false;

    /// <summary>
    /// The actual LAN IP address to use for TCP client events and RX fan-out.
    /// For non-local mode, this should be set to the detected LAN IP.
    /// </summary>
    public IPAddress? LocalNetworkAddress
    {
        get => _localNetworkAddress;
        set
        {
            _localNetworkAddress = value;
            _logger?.LogInformation("LocalNetworkAddress set to: {Address}", value);
        }
    }

    /// <summary>
    /// The address to forward RX data to for local SmartSDR clients.
    /// In non-local mode, this should be set to 0.0.0.0 (any interface) to allow
    /// SmartSDR to connect via the network interface instead of loopback.
    /// In local mode, this can remain 127.0.0.1 (loopback).
    /// </summary>
    public IPAddress? RxForwardAddress
    {
        // Falls back to LocalNetworkAddress while no explicit value has been set, so setting
        // LocalNetworkAddress alone also changes the RX fan-out target for local clients.
        get => _rxForwardAddress ?? _localNetworkAddress;
        set
        {
            _rxForwardAddress = value;
            _logger?.LogInformation("RxForwardAddress set to: {Address}", value);
        }
    }

    /// <summary>
    /// Callback invoked when TX state changes (true = TX started, false = TX stopped).
    /// Used by MainViewModel to update UI properties with hardware protection applied.
    /// </summary>
    public Action<bool>? OnTxStateChanged { get; set; }

    /// <summary>
    /// TCP listen port for Flex-Signal protocol. Default is 4993 (standard FlexRadio port).
    /// Set this before calling StartTcp to use a custom port.
    /// </summary>
    public int TcpListenPort { get; set; } = 4993;

    /// <summary>
    /// True if SmartSDR is running on the same machine as the client.
    /// When true: bind TCP bridge to loopback (127.0.0.1), bind TX listener to loopback.
    /// When false (default): bind TCP bridge to Any, bind TX to all interfaces,
    /// advertise discovered radio IP to SmartSDR.
    /// </summary>
    public bool IsLocalSmartSdrMode { get; set; } = false;

    /// <summary>
    /// A null factory disables all logging here, and every bridge is created with a null logger.
    /// </summary>
    public BridgeManager(ILoggerFactory? loggerFactory = null)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory?.CreateLogger<BridgeManager>();
    }

    /// <summary>
    /// Start SmartSdrCompat discovery bridge on client side.
    /// Listens for FlexRadio discovery broadcast and forwards to gateway.
    /// </summary>
    public void StartDiscovery(Guid sessionId, DiscoveryChannelAdapter channel)
    {
        if (_discoveryBridge != null)
            throw new InvalidOperationException("Discovery bridge already running");

        _discoveryChannel = channel;
        // The manager takes ownership of the channel. StopAsync disposes it along with the bridge.
        // In local mode the announcements go to the address the station announced (loopback)
        // instead of the global broadcast address.
        _discoveryBridge = new ClientDiscoveryBridge(
            sessionId,
            channel,
            IsLocalSmartSdrMode ? new FlexDiscoveryConfig { UseSubnetBroadcast = true } : null,
            _loggerFactory?.CreateLogger<ClientDiscoveryBridge>());

        _discoveryBridge.Start();
        
        _logger?.LogInformation("Discovery bridge started");
    }

    /// <summary>
    /// Start SmartSdrCompat runtime bridge on client side.
    /// Listens for FlexRadio runtime connections (control + telemetry) and forwards to gateway.
    /// </summary>
    public void StartRuntime(Guid sessionId, RuntimeChannelAdapter channel)
    {
        if (_runtimeBridge != null)
            throw new InvalidOperationException("Runtime bridge already running");

        _runtimeChannel = channel;
        
        _runtimeBridge = new ClientRuntimeBridge(
            sessionId,
            channel,
            null,
            _loggerFactory?.CreateLogger<ClientRuntimeBridge>());

        _runtimeBridge.Start();

        // Mark session as ready for traffic forwarding
        _runtimeBridge.SessionReady = true;

        _logger?.LogInformation("Runtime bridge started");
    }

    /// <summary>
    /// Start SmartSDR TCP API bridge on client side (Flex-Signal protocol).
    /// Listens on TCP port 4993 (standard FlexRadio port) and forwards to gateway.
    /// Binds to all interfaces for external client connectivity.
    /// </summary>
    public void StartTcp(Guid sessionId, TcpChannelAdapter channel)
    {
        if (_tcpBridge != null)
            throw new InvalidOperationException("TCP bridge already running");

        _tcpChannel = channel;
        
        // Binds to IPAddress.Any in both modes. IsLocalSmartSdrMode only affects TxStreamAddress
        // in this method.
        _tcpBridge = new ClientTcpBridge(
            sessionId,
            channel,
            null,
            _loggerFactory?.CreateLogger<ClientTcpBridge>(),
            IPAddress.Any,  // Bind to all interfaces for external connectivity
            TcpListenPort);

        // The address is copied into the bridge once, here. The LocalNetworkAddress setter does
        // not push later values to a running TCP bridge, so set it before calling StartTcp.
        _tcpBridge.LocalNetworkAddress = LocalNetworkAddress;
        _logger?.LogInformation("TCP bridge IP rewriting enabled: remote IPs will be rewritten to {LocalIp} (LocalSmartSdrMode={IsLocal})",
            LocalNetworkAddress ?? IPAddress.Loopback, IsLocalSmartSdrMode);

        // In LocalSmartSdrMode, set TxStreamAddress so TX stream status advertises loopback.
        // In non-local mode, leave TxStreamAddress null so the bridge rewrites to the
        // local network address set above.
        if (IsLocalSmartSdrMode)
        {
            // Only set in local mode. Left null otherwise, so the bridge applies its own rewriting
            // of the TX stream address.
            _tcpBridge.TxStreamAddress = IPAddress.Loopback;
            _logger?.LogInformation("TCP bridge TX stream IP set to {TxAddr} (LocalSmartSdrMode - matches TX listener binding)",
                IPAddress.Loopback);
        }

        // Subscribe to client connection events for RX fan-out
        _tcpBridge.ClientConnected += OnTcpClientConnected;
        _tcpBridge.ClientDisconnected += OnTcpClientDisconnected;

        // Subscribe to TX state changes from gateway/radio (GUI transmit button state)
        // This is the PRIMARY source of TX state - updates when TX actually starts, not when authorization is granted
        if (OnTxStateChanged != null)
        {
            // The callback is handed over only if it is assigned before StartTcp. Assigning
            // OnTxStateChanged afterwards never reaches the bridge.
            _tcpBridge.OnTxStateChanged = OnTxStateChanged;
            _logger?.LogInformation("TX state change tracking enabled");
        }

        // Apply pending TX audio port if TX listener was started before TCP bridge
        if (_pendingTxAudioPort.HasValue)
        {
            // The TX listener and TCP bridge can start in either order. If TX started first, its
            // bound port waits in _pendingTxAudioPort and is applied here before Start.
            _tcpBridge.TxAudioPort = _pendingTxAudioPort.Value;
            _logger?.LogInformation("TCP bridge TX port rewriting enabled: TX stream status will use port {Port}", _pendingTxAudioPort.Value);
        }

        _tcpBridge.Start();

        _logger?.LogInformation("TCP bridge started on 0.0.0.0:{Port} (all interfaces)", _tcpBridge.ActualListenPort);

        // Update discovery channel with actual listening port (in case it was 0)
        if (_discoveryChannel != null)
        {
            // ActualListenPort is only known after Start, which matters when TcpListenPort is 0.
            // This update only happens if StartDiscovery ran before StartTcp.
            _discoveryChannel.SetAdvertisedPort(_tcpBridge.ActualListenPort);
            _logger?.LogInformation("Discovery will advertise tunneled radio on port {Port}", _tcpBridge.ActualListenPort);
        }
    }

    /// <summary>
    /// Start local discovery broadcasting (Mode 1: local SmartSDR).
    /// Broadcasts fake radio info on the local network so SmartSDR discovers
    /// this machine's tunnel-backed TCP bridge instead of raw hardware.
    /// </summary>
    public void StartLocalDiscovery(LocalRadioInfo radioInfo)
    {
        if (_localDiscoveryBroadcaster != null)
            throw new InvalidOperationException("Local discovery broadcaster already running");

        // Checked before anything is created, so a failed call leaves no broadcaster behind and
        // can be retried.
        if (LocalNetworkAddress == null)
            throw new InvalidOperationException("LocalNetworkAddress must be set before starting local discovery");

        _localDiscoveryBroadcaster = new LocalDiscoveryBroadcaster(_loggerFactory?.CreateLogger<LocalDiscoveryBroadcaster>());
        _localDiscoveryBroadcaster.RadioInfo = radioInfo;
        _localDiscoveryBroadcaster.LocalNetworkAddress = LocalNetworkAddress;
        // Until the TCP bridge is started, the configured TcpListenPort is advertised instead of
        // the bound port. The two differ when TcpListenPort is 0, so start TCP first.
        _localDiscoveryBroadcaster.AdvertisedPort = _tcpBridge?.ActualListenPort ?? TcpListenPort;
        _localDiscoveryBroadcaster.Start();

        _logger?.LogInformation(
            "Local discovery broadcaster started for {Model} ({Serial}) at {IP}:{Port}",
            radioInfo.Model, radioInfo.SerialNumber, LocalNetworkAddress, _localDiscoveryBroadcaster.AdvertisedPort);
    }

    private void OnTcpClientConnected(IPAddress clientIp)
    {
        var isLoopback = IPAddress.IsLoopback(clientIp);
        // If LocalNetworkAddress is null, Equals returns false, so every non-loopback client is
        // treated as a LAN client.
        var isLocalMachine = clientIp.Equals(LocalNetworkAddress);

        _logger?.LogInformation("TCP client connected: ClientIp={ClientIp}, LocalNetworkAddress={LocalNetworkAddress}, IsLoopback={IsLoopback}, IsLocalMachine={IsLocalMachine}",
            clientIp, LocalNetworkAddress, isLoopback, isLocalMachine);

        IPAddress rxFanOutAddress;
        // A LAN client gets RX sent to its own IP. A loopback or same-machine client is mapped to
        // RxForwardAddress instead, so several local clients share one fan-out address.
        if (!isLoopback && !isLocalMachine)
        {
            // Non-local client: forward RX to their IP
            rxFanOutAddress = clientIp;
            _logger?.LogInformation("LAN client detected at {ClientIp}, adding to RX fan-out", clientIp);
        }
        else
        {
            // Local client: RxForwardAddress is set to IPAddress.Any in non-local mode
            // to allow SmartSDR to receive DAX audio via network interface
            rxFanOutAddress = RxForwardAddress ?? IPAddress.Loopback;
            _logger?.LogInformation("Local client detected from {ClientIp}, adding {ForwardAddress} to RX fan-out (LocalSmartSdrMode={IsLocal})",
                clientIp, rxFanOutAddress, IsLocalSmartSdrMode);
        }

        // Add client IP to all bridge fan-out lists
        _audioRxBridge?.AddForwardAddress(rxFanOutAddress);
        _waterfallBridge?.AddForwardAddress(rxFanOutAddress);
        _fftBridge?.AddForwardAddress(rxFanOutAddress);
        _meterBridge?.AddForwardAddress(rxFanOutAddress);
    }

    private void OnTcpClientDisconnected(IPAddress clientIp)
    {
        var isLoopback = IPAddress.IsLoopback(clientIp);
        var isLocalMachine = clientIp.Equals(LocalNetworkAddress);

        _logger?.LogInformation("TCP client disconnected: ClientIp={ClientIp}, IsLoopback={IsLoopback}, IsLocalMachine={IsLocalMachine}",
            clientIp, isLoopback, isLocalMachine);

        // Compute the same fan-out address (must match OnTcpClientConnected logic)
        IPAddress rxFanOutAddress;
        // The mapping is recomputed rather than stored. If RxForwardAddress or LocalNetworkAddress
        // changes while a client is connected, this yields a different address than the one added
        // on connect.
        if (!isLoopback && !isLocalMachine)
        {
            rxFanOutAddress = clientIp;
        }
        else
        {
            rxFanOutAddress = RxForwardAddress ?? IPAddress.Loopback;
        }

        // Remove client IP from all bridge fan-out lists
        _audioRxBridge?.RemoveForwardAddress(rxFanOutAddress);
        _waterfallBridge?.RemoveForwardAddress(rxFanOutAddress);
        _fftBridge?.RemoveForwardAddress(rxFanOutAddress);
        _meterBridge?.RemoveForwardAddress(rxFanOutAddress);
    }

    /// <summary>
    /// Start SmartSdrCompat Audio RX bridge on client side.
    /// Listens for upstream audio from gateway and forwards to client SmartSDR.
    /// </summary>
    public void StartAudioRx(Guid sessionId, Guid leaseId, AudioRxChannelAdapter channel)
    {
        if (_audioRxBridge != null)
            throw new InvalidOperationException("Audio RX bridge already running");

        // Requires the runtime bridge to be in the Running state, not merely constructed. The same
        // rule guards waterfall, FFT, meter and TX.
        if (!IsRuntimeActive)
            throw new InvalidOperationException("Cannot start audio RX bridge before runtime bridge");

        _audioRxChannel = channel;
        
        var config = FlexAudioRxConfig.ClientPermissive;
        _audioRxBridge = new ClientAudioRxBridge(
            sessionId,
            leaseId,
            channel,
            config,
            null,
            _loggerFactory?.CreateLogger<ClientAudioRxBridge>());

        // Flags are set before Start so forwarding is enabled from the first packet.
        _audioRxBridge.RuntimeChannelActive = true;

        // Mark session as ready for traffic forwarding
        _audioRxBridge.SessionReady = true;

        _audioRxBridge.Start();

        _logger?.LogInformation("Audio RX bridge started (LocalSmartSdrMode={IsLocal}, RxForwardAddress={Address})",
            IsLocalSmartSdrMode, RxForwardAddress ?? IPAddress.Loopback);
    }

    /// <summary>
    /// Start SmartSdrCompat Waterfall bridge on client side.
    /// Listens for upstream waterfall frames from gateway and forwards to client SmartSDR.
    /// </summary>
    public void StartWaterfall(Guid sessionId, Guid leaseId, WaterfallChannelAdapter channel)
    {
        if (_waterfallBridge != null)
            throw new InvalidOperationException("Waterfall bridge already running");

        if (!IsRuntimeActive)
            throw new InvalidOperationException("Cannot start waterfall bridge before runtime bridge");

        _waterfallChannel = channel;
        
        var config = FlexWaterfallConfig.ClientPermissive;
        _waterfallBridge = new ClientWaterfallBridge(
            sessionId,
            leaseId,
            channel,
            config,
            null,
            _loggerFactory?.CreateLogger<ClientWaterfallBridge>());

        _waterfallBridge.RuntimeChannelActive = true;

        // Mark session as ready for traffic forwarding
        _waterfallBridge.SessionReady = true;

        _waterfallBridge.Start();

        _logger?.LogInformation("Waterfall bridge started (LocalSmartSdrMode={IsLocal})", IsLocalSmartSdrMode);
    }

    /// <summary>
    /// Start SmartSdrCompat FFT bridge on client side.
    /// Listens for upstream FFT frames from gateway and forwards to client SmartSDR.
    /// </summary>
    public void StartFFT(Guid sessionId, Guid leaseId, FFTChannelAdapter channel)
    {
        if (_fftBridge != null)
            throw new InvalidOperationException("FFT bridge already running");

        if (!IsRuntimeActive)
            throw new InvalidOperationException("Cannot start FFT bridge before runtime bridge");

        _fftChannel = channel;
        
        var config = FlexFFTConfig.ClientPermissive;
        _fftBridge = new ClientFFTBridge(
            sessionId,
            leaseId,
            channel,
            config,
            null,
            _loggerFactory?.CreateLogger<ClientFFTBridge>());

        _fftBridge.RuntimeChannelActive = true;

        // Mark session as ready for traffic forwarding
        _fftBridge.SessionReady = true;

        _fftBridge.Start();

        _logger?.LogInformation("FFT bridge started (LocalSmartSdrMode={IsLocal})", IsLocalSmartSdrMode);
    }

    /// <summary>
    /// Start SmartSdrCompat Meter bridge on client side.
    /// Listens for upstream meter frames from gateway and forwards to client SmartSDR.
    /// </summary>
    public void StartMeter(Guid sessionId, Guid leaseId, MeterChannelAdapter channel)
    {
        if (_meterBridge != null)
            throw new InvalidOperationException("Meter bridge already running");

        if (!IsRuntimeActive)
            throw new InvalidOperationException("Cannot start meter bridge before runtime bridge");

        _meterChannel = channel;
        
        var config = FlexMeterConfig.ClientPermissive;
        _meterBridge = new ClientMeterBridge(
            sessionId,
            leaseId,
            channel,
            config,
            null,
            _loggerFactory?.CreateLogger<ClientMeterBridge>());

        _meterBridge.RuntimeChannelActive = true;

        // Mark session as ready for traffic forwarding
        _meterBridge.SessionReady = true;

        _meterBridge.Start();

        _logger?.LogInformation("Meter bridge started (LocalSmartSdrMode={IsLocal})", IsLocalSmartSdrMode);
    }

    /// <summary>
    /// Start SmartSdrCompat TX bridge on client side.
    /// Uploads client TX audio to gateway and ensures it's only sent to the radio owner.
    /// 
    /// Architecture:
    /// - Listens on UDP 4991 for TX audio from SmartSDR clients
    /// - ControlTxEnabled = false by default (disabled until authorization is granted)
    /// - Only owner holding valid TxAuthorization can enable transmit via ControlTxEnabled
    /// - Gateway/relay validates ownership and hardware constraints
    /// </summary>
    public void StartTx(Guid sessionId, Guid leaseId, TxChannelAdapter channel)
    {
        if (_txBridge != null)
            throw new InvalidOperationException("TX bridge already running");

        if (!IsRuntimeActive)
            throw new InvalidOperationException("Cannot start TX bridge before runtime bridge");

        _txChannel = channel;
        
        // Configure TX bridge - this is the radio owner's client
        var config = new FlexTxConfig
        {
            UseDynamicPorts = false,
            AllowedPorts = new HashSet<int> { 4991 },
            PortsPerSession = 1
        };
        
        _txBridge = new ClientTxBridge(
            sessionId,
            leaseId,
            channel,
            config,
            null);

        // Default: TX is disabled until GrantTxAuthorizationAsync is called and ControlTxEnabled is set to true
        _txBridge.ControlTxEnabled = false;
        _txBridge.RuntimeChannelActive = true;

        // Start TX audio listener on port 4991 (standard SmartSDR TX port)
        _txListener = new ClientTxAudioListener(sessionId, _txBridge, config, _loggerFactory?.CreateLogger<ClientTxAudioListener>());

        // In LocalSmartSdrMode, bind listener to loopback (127.0.0.1) to avoid port
        // conflict with SmartSDR (which already owns 0.0.0.0:4991 for TX audio).
        // By binding to a specific address, we can coexist with SmartSDR's listener.
        // In non-local mode, bind to all interfaces so phone/LAN clients can connect.
        if (IsLocalSmartSdrMode)
        {
            _txListener.LocalNetworkAddress = IPAddress.Loopback;
            _logger?.LogInformation("TX listener will bind to loopback (LocalSmartSdrMode) - SmartSDR sends TX to discovered radio IP");
        }
        else
        {
            _txListener.LocalNetworkAddress = null; // Bind to any (0.0.0.0)
            _logger?.LogInformation("TX listener will bind to all interfaces");
        }

        _txListener.Start();

        // Store bound port for inclusion in TX stream status
        if (_txListener.FirstBoundPort.HasValue)
        {
            var boundPort = _txListener.FirstBoundPort.Value;
            _logger?.LogInformation("TX listener bound to port {Port}", boundPort);

            // Defer applying port to TCP bridge until TCP bridge is started
            _pendingTxAudioPort = boundPort;
            _logger?.LogInformation("TX audio port set to {Port} - will add to stream status", boundPort);

            // If TCP bridge was already started, apply the port now
            if (_tcpBridge != null)
            {
                // If the TCP bridge already exists, the port is applied immediately. The else case
                // is covered by the pending-port branch in StartTcp.
                _tcpBridge.TxAudioPort = _pendingTxAudioPort.Value;
                _logger?.LogInformation("Applied TX audio port to existing TCP bridge");
            }
        }

        _logger?.LogInformation("TX bridge and audio listener started");
    }

    /// <summary>
    /// Grant TX authorization to SmartSDR client enabling transmit capability.
    /// Called when gateway sends authorization to the radio owner.
    /// </summary>
    public async Task GrantTxAuthorizationAsync(TxAuthorization authorization)
    {
        if (_txBridge == null)
            throw new InvalidOperationException("TX bridge not running");
        
        // If granting throws, the line below is never reached and ControlTxEnabled keeps its
        // previous value.
        await _txBridge.GrantAuthorizationAsync(authorization);

        // Sync ControlTxEnabled from authorization (already set in GrantAuthorizationAsync, but explicit for clarity)
        _txBridge.ControlTxEnabled = true;

        _logger?.LogInformation("TX authorization granted: {Callsign}, valid until {ValidUntil}, ControlTxEnabled={Enabled}",
            authorization.Callsign, authorization.ValidUntil, _txBridge.ControlTxEnabled);
    }

    /// <summary>
    /// Revoke TX authorization from SmartSDR client disabling transmit capability.
    /// Called when gateway revokes ownership or owner disconnects.
    /// </summary>
    public async Task RevokeTxAuthorizationAsync()
    {
        // Revoking with no TX bridge is a no-op, unlike granting, which throws.
        if (_txBridge == null)
            return;
        
        // Clear dual state before revocation
        _txBridge.ControlTxEnabled = false;
        await _txBridge.RevokeAuthorizationAsync();

        _logger?.LogInformation("TX authorization revoked");
    }

    /// <summary>
    /// Set whether all bridges are actively tunneling traffic.
    /// When false, all bridges drop/ignore traffic (gateway or runtime not ready).
    /// </summary>
    public void SetLeaseActive(bool active)
    {
        // Only the runtime bridge and the four RX media bridges get the flag. TCP, discovery and
        // TX are untouched, and bridges started after this call do not receive the value.
        if (_runtimeBridge != null)
        {
            _runtimeBridge.LeaseActive = active;
            _logger?.LogDebug("Lease active: {Active}", active);
        }

        if (_audioRxBridge != null)
            _audioRxBridge.LeaseActive = active;

        if (_waterfallBridge != null)
            _waterfallBridge.LeaseActive = active;

        if (_fftBridge != null)
            _fftBridge.LeaseActive = active;

        if (_meterBridge != null)
            _meterBridge.LeaseActive = active;
    }

    /// <summary>
    /// Get statistics from all bridges.
    /// </summary>
    public BridgeStatistics GetStatistics()
    {
        // Each missing bridge reports 0, so statistics can be read at any point in the lifecycle.
        var stats = new BridgeStatistics
        {
            DiscoveryRequestsForwarded = _discoveryBridge?.Stats.RequestsForwarded ?? 0,
            DiscoveryAnnouncementsReceived = _discoveryBridge?.Stats.AnnouncementsReceived ?? 0,
            RuntimePacketsClientToGateway = _runtimeBridge?.Stats.GetSnapshot().PacketsForwardedClientToGateway ?? 0,
            RuntimePacketsGatewayToClient = _runtimeBridge?.Stats.GetSnapshot().PacketsForwardedGatewayToClient ?? 0,
            TcpConnectionsTotal = _tcpBridge?.Stats.TotalConnections ?? 0,
            TcpConnectionsActive = _tcpBridge?.Stats.ActiveConnections ?? 0,
            TcpBytesSent = _tcpBridge?.Stats.TotalBytesSent ?? 0,
            TcpBytesReceived = _tcpBridge?.Stats.TotalBytesReceived ?? 0,
        };

        // Aggregate media bridge stats from lease-scoped bounded queues
        stats = stats with
        {
            AudioRxPacketsReceived = _audioRxBridge?.Stats.GetSnapshot().PacketsReceived ?? 0,
            AudioRxPacketsDropped = _audioRxBridge?.Stats.GetSnapshot().PacketsDropped ?? 0,
            WaterfallFramesReceived = _waterfallBridge?.Stats.GetSnapshot().PacketsReceived ?? 0,
            WaterfallFramesDropped = _waterfallBridge?.Stats.GetSnapshot().PacketsDropped ?? 0,
            WaterfallFps = _waterfallBridge?.AchievedFps ?? 0,
            FFTFramesReceived = _fftBridge?.Stats.GetSnapshot().PacketsReceived ?? 0,
            FFTFramesDropped = _fftBridge?.Stats.GetSnapshot().PacketsDropped ?? 0,
            FFTFps = _fftBridge?.AchievedFps ?? 0,
            MeterPacketsReceived = _meterBridge?.Stats.GetSnapshot().PacketsReceived ?? 0,
            MeterPacketsDropped = _meterBridge?.Stats.GetSnapshot().PacketsDropped ?? 0,

            // Sums discovery filter counts, runtime drops and RX media drops. TCP and TX bridges
            // contribute nothing to this total.
            TotalDropped = (_discoveryBridge?.Stats.PacketsRateLimited ?? 0) +
                          (_discoveryBridge?.Stats.PacketsPortFiltered ?? 0) +
                          (_discoveryBridge?.Stats.PacketsSizeFiltered ?? 0) +
                          (_runtimeBridge?.Stats.GetSnapshot().TotalPacketsDropped ?? 0) +
                          (_audioRxBridge?.Stats.GetSnapshot().PacketsDropped ?? 0) +
                          (_waterfallBridge?.Stats.GetSnapshot().PacketsDropped ?? 0) +
                          (_fftBridge?.Stats.GetSnapshot().PacketsDropped ?? 0) +
                          (_meterBridge?.Stats.GetSnapshot().PacketsDropped ?? 0),
        };

        return stats;
    }

    public async Task StopAsync()
    {
        _logger?.LogInformation("Stopping bridges");

        // Stop all bridges first (parallel, 3 second timeout)
        var stopTasks = new List<Task>();

        // Every StopAsync is called before any is awaited, so all stops run concurrently and list
        // order does not sequence them. The TX bridge itself is not stopped here, only its
        // listener, and it is disposed below.
        if (_meterBridge != null) stopTasks.Add(_meterBridge.StopAsync());
        if (_fftBridge != null) stopTasks.Add(_fftBridge.StopAsync());
        if (_txListener != null) stopTasks.Add(_txListener.StopAsync());
        if (_waterfallBridge != null) stopTasks.Add(_waterfallBridge.StopAsync());
        if (_audioRxBridge != null) stopTasks.Add(_audioRxBridge.StopAsync());
        if (_tcpBridge != null) stopTasks.Add(_tcpBridge.StopAsync());
        if (_runtimeBridge != null) stopTasks.Add(_runtimeBridge.StopAsync());
        if (_discoveryBridge != null) stopTasks.Add(_discoveryBridge.StopAsync());
        if (_localDiscoveryBroadcaster != null) stopTasks.Add(_localDiscoveryBroadcaster.StopAsync());

        if (stopTasks.Count > 0)
        {
            try
            {
                // The timeout is 3 seconds. WaitAsync stops waiting but does not cancel the stops,
                // which keep running. Only TimeoutException is caught, so any other exception from
                // a stop propagates out of StopAsync before disposal begins.
                await Task.WhenAll(stopTasks).WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (TimeoutException)
            {
                _logger?.LogWarning("Some bridges did not stop within timeout");
            }
        }

        // Dispose bridges and channels in parallel (2 second timeout)
        var disposeTasks = new List<ValueTask>();

        // Dispose bridges first
        if (_meterBridge != null)
        {
            disposeTasks.Add(_meterBridge.DisposeAsync());
            // References are cleared right after DisposeAsync is called, without waiting for it to
            // finish. This lets the already-running null checks in each Start method pass again,
            // and a second StopAsync finds nothing to dispose.
            _meterBridge = null; // Clear reference after dispose call
        }
        if (_meterChannel != null)
        {
            disposeTasks.Add(_meterChannel.DisposeAsync());
            _meterChannel = null;
        }

        if (_fftBridge != null)
        {
            disposeTasks.Add(_fftBridge.DisposeAsync());
            _fftBridge = null;
        }
        if (_fftChannel != null)
        {
            disposeTasks.Add(_fftChannel.DisposeAsync());
            _fftChannel = null;
        }

        if (_txListener != null)
        {
            disposeTasks.Add(_txListener.DisposeAsync());
            _txListener = null;
        }
        // The listener's port goes with it, so a later session's TCP bridge does not advertise it.
        _pendingTxAudioPort = null;

        if (_txBridge != null)
        {
            disposeTasks.Add(_txBridge.DisposeAsync());
            _txBridge = null;
        }
        if (_txChannel != null)
        {
            disposeTasks.Add(_txChannel.DisposeAsync());
            _txChannel = null;
        }

        if (_waterfallBridge != null)
        {
            disposeTasks.Add(_waterfallBridge.DisposeAsync());
            _waterfallBridge = null;
        }
        if (_waterfallChannel != null)
        {
            disposeTasks.Add(_waterfallChannel.DisposeAsync());
            _waterfallChannel = null;
        }

        if (_audioRxBridge != null)
        {
            disposeTasks.Add(_audioRxBridge.DisposeAsync());
            _audioRxBridge = null;
        }
        if (_audioRxChannel != null)
        {
            disposeTasks.Add(_audioRxChannel.DisposeAsync());
            _audioRxChannel = null;
        }

        if (_tcpBridge != null)
        {
            disposeTasks.Add(_tcpBridge.DisposeAsync());
            _tcpBridge = null;
        }
        if (_tcpChannel != null)
        {
            disposeTasks.Add(_tcpChannel.DisposeAsync());
            _tcpChannel = null;
        }

        if (_runtimeBridge != null)
        {
            disposeTasks.Add(_runtimeBridge.DisposeAsync());
            _runtimeBridge = null;
        }
        if (_runtimeChannel != null)
        {
            disposeTasks.Add(_runtimeChannel.DisposeAsync());
            _runtimeChannel = null;
        }

        if (_discoveryBridge != null)
        {
            disposeTasks.Add(_discoveryBridge.DisposeAsync());
            _discoveryBridge = null;
        }
        if (_discoveryChannel != null)
        {
            disposeTasks.Add(_discoveryChannel.DisposeAsync());
            _discoveryChannel = null;
        }

        if (_localDiscoveryBroadcaster != null)
        {
            disposeTasks.Add(_localDiscoveryBroadcaster.DisposeAsync());
            _localDiscoveryBroadcaster = null;
        }

        if (disposeTasks.Count > 0)
        {
            try
            {
                // Each ValueTask is converted to a Task exactly once, since a ValueTask must not
                // be awaited more than once. The timeout is 2 seconds, and disposals that time out
                // keep running in the background.
                await Task.WhenAll(disposeTasks.Select(vt => vt.AsTask())).WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (TimeoutException)
            {
                _logger?.LogWarning("Some bridges/channels did not dispose within timeout");
            }
        }

        _logger?.LogInformation("Bridges stopped");
    }

    public async ValueTask DisposeAsync()
    {
        // The flag is set before the await, so a repeated or overlapping DisposeAsync returns at
        // once. StopAsync itself has no such guard and can still be called directly.
        if (_disposed) return;
        _disposed = true;
        await StopAsync();
    }
}
