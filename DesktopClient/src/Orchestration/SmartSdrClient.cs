/*
 * Drives a remote radio session from the desktop: it authenticates against the control plane,
 * starts a station session, connects a tunnel and starts a bridge for each channel, then tears it
 * all down on disconnect, failure or dispose. State moves through SmartSdrClientState via
 * SetState, which raises StateChanged only on real changes, while RaiseStatus logs and publishes
 * readable progress text. Login must succeed before any guarded call, since EnsureAuthenticated
 * checks the API client. The tunnel's close event and the bridge manager's TX callback feed back
 * into this class, the latter keeping the transmit time that GetStatistics reports.
 */
using System.Collections.Immutable;
using System.Net;
using ConnectivityPlane.Contracts;
using DesktopClient.Api;
using DesktopClient.Services;
using DesktopClient.Tunnel;
using Microsoft.Extensions.Logging;
using IceCandidateDto = DesktopClient.Api.IceCandidateDto;

namespace DesktopClient.Orchestration;

/// <summary>
/// High-level orchestrator that ties together the control plane API,
/// tunnel connection, and bridge services into a complete SmartSDR client.
/// </summary>
public sealed class SmartSdrClient : IAsyncDisposable
{
    /// <summary>
    /// Collaborators are injected and disposed by this instance in DisposeAsync; the logger is
    /// optional and every log call is null-conditional.
    /// </summary>
    private readonly ControlPlaneApiClient _apiClient;
    private readonly TunnelOrchestrator _tunnelOrchestrator;
    private readonly BridgeManager _bridgeManager;
    private readonly IAppSettingsService _appSettings;
    private readonly ILogger<SmartSdrClient>? _logger;

    /// <summary>
    /// Starts Disconnected and is written only by SetState, so every change is also announced
    /// through StateChanged.
    /// </summary>
    private SmartSdrClientState _state = SmartSdrClientState.Disconnected;
    /// <summary>
    /// Set only after a connect fully succeeds and cleared on disconnect or a lost tunnel;
    /// TxAllowed and TunnelStatus read through it.
    /// </summary>
    private SessionInfo? _currentSession;
    /// <summary>
    /// Stamped when a connection completes; it is the base for Uptime and RxSeconds, and both are
    /// reported only while Connected.
    /// </summary>
    private DateTimeOffset _connectedAt;
    private bool _disposed;
    /// <summary>
    /// _isTxActive and _txStartTime describe the transmission now running, and
    /// _txAccumulatedSeconds holds the whole seconds of finished ones; the flag and the total are
    /// reset on each new connection.
    /// </summary>
    private bool _isTxActive;
    private DateTimeOffset _txStartTime;
    private int _txAccumulatedSeconds;

    public event Action<SmartSdrClientState>? StateChanged;
    public event Action<string>? StatusMessage;

    public SmartSdrClientState State => _state;
    public SessionInfo? CurrentSession => _currentSession;
    /// <summary>
    /// False when there is no session or the permissions don't grant TX, because the nullable
    /// comparison with true fails for null.
    /// </summary>
    private bool TxAllowed => _currentSession?.Permissions.TxAllowed == true;

    /// <summary>
    /// Built anew on every read, so it is a snapshot; Uptime is null unless Connected, and read 90
    /// seconds after connecting it is 00:01:30.
    /// </summary>
    public TunnelStatus TunnelStatus => new TunnelStatus
    {
        IsConnected = _tunnelOrchestrator.State == TunnelOrchestratorState.Connected,
        GatewayEndpoint = _currentSession?.GatewayEndpoint,
        DiscoveryActive = _bridgeManager.IsDiscoveryActive,
        RuntimeActive = _bridgeManager.IsRuntimeActive,
        TcpActive = _bridgeManager.IsTcpActive,
        Uptime = _state == SmartSdrClientState.Connected
            ? DateTimeOffset.UtcNow - _connectedAt
            : null
    };

    public SmartSdrClient(
        ControlPlaneApiClient apiClient,
        TunnelOrchestrator tunnelOrchestrator,
        BridgeManager bridgeManager,
        IAppSettingsService appSettings,
        ILogger<SmartSdrClient>? logger = null)
    {
        _apiClient = apiClient;
        _tunnelOrchestrator = tunnelOrchestrator;
        _bridgeManager = bridgeManager;
        _appSettings = appSettings;
        _logger = logger;

        // These handlers are removed again in DisposeAsync before teardown starts.
        _tunnelOrchestrator.StateChanged += OnTunnelStateChanged;
        _tunnelOrchestrator.TunnelClosed += OnTunnelClosed;

        // Assigned rather than added, so it replaces any callback already held by the bridge
        // manager.
        _bridgeManager.OnTxStateChanged = OnTxStateChanged;
    }

    /// <summary>
    /// Counts only edges: a repeated true or false is ignored, so duplicate notifications neither
    /// restart the timer nor double-count. Each finished transmission adds its length truncated to
    /// whole seconds, so runs of 2.9 s and 4.5 s add 2 and 4 for a total of 6.
    /// </summary>
    internal void OnTxStateChanged(bool txActive)
    {
        if (txActive && !_isTxActive)
        {
            _isTxActive = true;
            _txStartTime = DateTimeOffset.UtcNow;
            _logger?.LogInformation("TX started");
        }
        else if (!txActive && _isTxActive)
        {
            _isTxActive = false;
            var duration = DateTimeOffset.UtcNow - _txStartTime;
            _txAccumulatedSeconds += (int)duration.TotalSeconds;
            _logger?.LogInformation("TX stopped, duration: {Duration:F1}s, total: {Total}s", duration.TotalSeconds, _txAccumulatedSeconds);
        }
    }

    /// <summary>
    /// Login to the control plane server.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password, string? trustedDeviceToken = null, CancellationToken cancellationToken = default)
    {
        // Only a Disconnected client may log in; any other state, including Failed, throws instead
        // of starting a second login.
        if (_state != SmartSdrClientState.Disconnected)
            throw new InvalidOperationException($"Cannot login in state {_state}");

        SetState(SmartSdrClientState.Authenticating);
        RaiseStatus("Authenticating...");

        var result = await _apiClient.LoginAsync(email, password, trustedDeviceToken, cancellationToken).ConfigureAwait(false);

        // A two-factor challenge returns to Disconnected rather than Authenticated, and the caller
        // continues with Verify2faAsync.
        if (result.RequiresTwoFactor)
        {
            RaiseStatus("Verification code required");
            SetState(SmartSdrClientState.Disconnected);
            return result;
        }

        // A failed login also returns to Disconnected and hands the result back unchanged.
        if (!result.Success)
        {
            RaiseStatus("Login failed: " + result.ErrorMessage);
            SetState(SmartSdrClientState.Disconnected);
            return result;
        }

        RaiseStatus("Authenticated");
        SetState(SmartSdrClientState.Authenticated);

        return result;
    }

    /// <summary>
    /// Verify a 2FA code for login. Must be called after LoginAsync returns RequiresTwoFactor=true.
    /// </summary>
    public async Task<LoginResult> Verify2faAsync(string sessionToken, string code, CancellationToken cancellationToken = default, string? method = null)
    {
        // Unlike LoginAsync this has no state check, so it can run straight from the Disconnected
        // state that the two-factor branch of LoginAsync leaves behind.
        SetState(SmartSdrClientState.Authenticating);
        RaiseStatus("Verifying 2FA code...");

        var result = await _apiClient.Verify2faAsync(sessionToken, code, cancellationToken: cancellationToken, method: method).ConfigureAwait(false);

        if (!result.Success)
        {
            RaiseStatus("2FA verification failed: " + result.ErrorMessage);
            SetState(SmartSdrClientState.Disconnected);
            return result;
        }

        RaiseStatus("Authenticated");
        SetState(SmartSdrClientState.Authenticated);
        return result;
    }

    /// <summary>
    /// Request the server to send a 2FA code via the given method.
    /// </summary>
    public Task<TwoFactorSendResult> SendTwoFactorCodeAsync(string sessionToken, string method, CancellationToken cancellationToken = default)
    {
        // No authentication check here or in GetPlatformNoticeTextAsync, so both can be used
        // before login completes.
        return _apiClient.SendTwoFactorCodeAsync(sessionToken, method, cancellationToken);
    }

    public Task<string> GetPlatformNoticeTextAsync(CancellationToken cancellationToken = default)
    {
        return _apiClient.GetPlatformNoticeTextAsync(cancellationToken);
    }

    /// <summary>
    /// Get list of available stations.
    /// </summary>
    public async Task<IReadOnlyList<StationInfo>> GetStationsAsync(CancellationToken cancellationToken = default)
    {
        // EnsureAuthenticated asks the API client rather than _state, so these pass-through calls
        // also work while Connecting or Connected, as long as credentials are held.
        EnsureAuthenticated();
        return await _apiClient.GetStationsAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<UserActiveSession>> GetMyActiveSessionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        return await _apiClient.GetMyActiveSessionsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the server's answer unchanged and leaves the local session alone, even when
    /// sessionId is the current one.
    /// </summary>
    public async Task<bool> ForceStopSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        return await _apiClient.ForceStopSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Connect to a station and establish the tunnel.
    /// </summary>
    public async Task<bool> ConnectToStationAsync(Guid stationId, string stationName, string radioModel = "FLEX-8400", bool requestTx = true, bool hasSatellite = false, string? sessionMode = null, CancellationToken cancellationToken = default)
    {
        // Connecting is allowed from Authenticated and also from Failed; only Connected is
        // refused. The steps run in order: session start, then tunnel and channels, then recording
        // the session.
        EnsureAuthenticated();

        if (_state == SmartSdrClientState.Connected)
            throw new InvalidOperationException("Already connected. Disconnect first.");

        SetState(SmartSdrClientState.Connecting);
        RaiseStatus("Starting session for " + stationName + "...");

        SessionStartResult? sessionResult = null;
        try
        {
            // Start session and get tunnel info
            sessionResult = await _apiClient.StartSessionAsync(stationId, requestTx, sessionMode, cancellationToken).ConfigureAwait(false);

            // A refused session start goes back to Authenticated without touching the tunnel,
            // because nothing has been opened yet.
            if (!sessionResult.Success)
            {
                RaiseStatus("Session start failed: " + sessionResult.ErrorMessage);
                SetState(SmartSdrClientState.Authenticated);
                return false;
            }

            // Connect tunnel, open channels, start bridges
            await ConnectTunnelAndOpenChannelsAsync(sessionResult, sessionResult.IceCandidates, cancellationToken).ConfigureAwait(false);

            // Recorded only after every channel and bridge is up. HasSatellite is true if either
            // the server or the caller says so, and SessionMode falls back from the server's value
            // to the argument; with both null it becomes "TxRx".
            _currentSession = new SessionInfo
            {
                SessionId = sessionResult.SessionId!.Value,
                StationId = stationId,
                StationName = stationName,
                Permissions = sessionResult.Permissions!,
                StartedAt = DateTimeOffset.UtcNow,
                GatewayEndpoint = sessionResult.GatewayEndpoint,
                HasSatellite = sessionResult.HasSatellite || hasSatellite,
                SessionMode = sessionResult.SessionMode ?? sessionMode ?? "TxRx"
            };

            // The TX counters restart here so the statistics cover this connection only; the
            // status text reads TxAllowed, which reflects the permissions only now that
            // _currentSession is set.
            _connectedAt = DateTimeOffset.UtcNow;
            _isTxActive = false;
            _txAccumulatedSeconds = 0;
            RaiseStatus("Connected to " + stationName + "! TX: " + (TxAllowed ? "Enabled" : "Disabled"));
            SetState(SmartSdrClientState.Connected);
            _logger?.LogInformation("Connected to station {StationName} ({StationId}), session {SessionId}, TX: {TxAllowed}",
                stationName, stationId, sessionResult.SessionId, TxAllowed);

            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, tears down the bridges and tunnel and ends in
            // Failed. _currentSession is not set on this path. Once the tunnel was up, the session
            // is stopped on the server too.
            _logger?.LogError(ex, "Connection failed");
            RaiseStatus("Connection failed: " + ex.Message);
            // Read before CleanupAsync so it reflects the tunnel as the failure left it; the stop
            // request uses CancellationToken.None so that a cancelled connect still ends the
            // server session.
            var tunnelUp = _tunnelOrchestrator.Session is not null;
            await CleanupAsync();
            if (tunnelUp)
                await _apiClient.StopSessionAsync(sessionResult!.SessionId!.Value, CancellationToken.None).ConfigureAwait(false);
            SetState(SmartSdrClientState.Failed);
            return false;
        }
    }

    /// <summary>
    /// Opens the tunnel, then each channel in a fixed order, starting that channel's bridge before
    /// the next is opened. Any exception stops the sequence and propagates to
    /// ConnectToStationAsync, whose catch stops the bridges and tunnel already started.
    /// </summary>
    private async Task ConnectTunnelAndOpenChannelsAsync(SessionStartResult sessionResult, ImmutableArray<IceCandidateDto>? candidates, CancellationToken cancellationToken)
    {
        // Connect the tunnel
        // Use ICE candidates if available, otherwise connect to the gateway endpoint
        ConnectivityPlane.Tunnel.TunnelConnectionResult tunnelResult;
        // A non-null array with at least one candidate selects ICE; null or an empty array falls
        // back to the single gateway endpoint.
        if (candidates is { Length: > 0 })
        {
            RaiseStatus($"Connecting via {candidates.Value.Length} ICE candidates...");
            tunnelResult = await _tunnelOrchestrator.ConnectWithCandidatesAsync(
                candidates.Value,
                sessionResult.GatewayPublicKey,
                sessionResult.Ticket,
                cancellationToken).ConfigureAwait(false);
        }
        else
        {
            RaiseStatus("Connecting to gateway " + sessionResult.GatewayEndpoint + "...");
            tunnelResult = await _tunnelOrchestrator.ConnectAsync(
                sessionResult.GatewayEndpoint,
                sessionResult.GatewayPublicKey,
                sessionResult.Ticket,
                cancellationToken).ConfigureAwait(false);
        }

        // When the tunnel fails, the server session is stopped before throwing, and the exception
        // then drives the caller's cleanup and Failed state.
        if (!tunnelResult.Success)
        {
            await _apiClient.StopSessionAsync(sessionResult.SessionId!.Value, cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException("Tunnel connection failed");
        }

        // Open discovery channel and get local network IP
        RaiseStatus("Starting discovery bridge...");
        var discoveryChannel = await _tunnelOrchestrator.OpenDiscoveryChannelAsync(cancellationToken)
            .ConfigureAwait(false);

        // Apply LocalSmartSdrMode setting: in local mode, always use loopback (127.0.0.1)
        // For network mode, the channel adapter already resolved the correct network interface
        if (_appSettings.LocalSmartSdrMode)
        {
            // Local mode replaces the discovery channel's address with loopback and sets the
            // bridge manager's addresses and mode flag before StartDiscovery runs.
            discoveryChannel.SetLocalNetworkAddress(IPAddress.Loopback);
            _bridgeManager.LocalNetworkAddress = IPAddress.Loopback;
            _bridgeManager.RxForwardAddress = discoveryChannel.LocalNetworkAddress;
            _bridgeManager.IsLocalSmartSdrMode = true;
            _logger?.LogInformation("LocalSmartSdrMode enabled: discovery/TCP use loopback (127.0.0.1), RX forwarded to {RxAddress}, TX on port 5001+", discoveryChannel.LocalNetworkAddress);
        }
        else
        {
            // Network mode takes whatever address the discovery channel resolved;
            // IsLocalSmartSdrMode and RxForwardAddress are not set on this path.
            _bridgeManager.LocalNetworkAddress = discoveryChannel.LocalNetworkAddress;
            _logger?.LogInformation("Network mode: using network interface IP {Address}", discoveryChannel.LocalNetworkAddress);
        }

        // Every Start call receives the session id, and the media bridges below receive it as both
        // of their id arguments.
        _bridgeManager.StartDiscovery(sessionResult.SessionId!.Value, discoveryChannel);

        // Open runtime channel
        RaiseStatus("Starting runtime bridge...");
        var runtimeChannel = await _tunnelOrchestrator.OpenRuntimeChannelAsync(cancellationToken)
            .ConfigureAwait(false);
        _bridgeManager.StartRuntime(sessionResult.SessionId!.Value, runtimeChannel);

        // Open audio RX channel
        RaiseStatus("Starting audio RX bridge...");
        var audioChannel = await _tunnelOrchestrator.OpenAudioRxChannelAsync(cancellationToken)
            .ConfigureAwait(false);
        _bridgeManager.StartAudioRx(sessionResult.SessionId!.Value, sessionResult.SessionId!.Value, audioChannel);

        // Open waterfall channel
        RaiseStatus("Starting waterfall bridge...");
        var waterfallChannel = await _tunnelOrchestrator.OpenWaterfallChannelAsync(cancellationToken)
            .ConfigureAwait(false);
        _bridgeManager.StartWaterfall(sessionResult.SessionId!.Value, sessionResult.SessionId!.Value, waterfallChannel);

        // Open FFT channel
        RaiseStatus("Starting FFT bridge...");
        var fftChannel = await _tunnelOrchestrator.OpenFFTChannelAsync(cancellationToken)
            .ConfigureAwait(false);
        _bridgeManager.StartFFT(sessionResult.SessionId!.Value, sessionResult.SessionId!.Value, fftChannel);

        // Open meter channel
        RaiseStatus("Starting meter bridge...");
        var meterChannel = await _tunnelOrchestrator.OpenMeterChannelAsync(cancellationToken)
            .ConfigureAwait(false);
        _bridgeManager.StartMeter(sessionResult.SessionId!.Value, sessionResult.SessionId!.Value, meterChannel);

        // Open TX channel
        RaiseStatus("Starting TX bridge...");
        var txChannel = await _tunnelOrchestrator.OpenTxChannelAsync(cancellationToken)
            .ConfigureAwait(false);
        _bridgeManager.StartTx(sessionResult.SessionId!.Value, sessionResult.SessionId!.Value, txChannel);

        // Open TCP :4992 channel
        _bridgeManager.TcpListenPort = 4992;
        // The port is assigned just above, before the TCP channel is opened and its bridge
        // started.
        _logger?.LogInformation("TCP bridge will use port {Port}", _bridgeManager.TcpListenPort);
        RaiseStatus("Starting TCP bridge...");
        var tcpChannel = await _tunnelOrchestrator.OpenTcpChannelAsync(cancellationToken)
            .ConfigureAwait(false);
        _bridgeManager.StartTcp(sessionResult.SessionId!.Value, tcpChannel);

        // Grant TX authorization if permitted
        if (sessionResult.Permissions?.TxAllowed == true)
        {
            // Builds the grant from the server permissions. Each band string gets a "Band" prefix
            // and is matched case-insensitively against TxBand, so "20m" is looked up as
            // "Band20m"; modes are matched by name. Entries that don't parse are dropped,
            // duplicates collapse in the hash sets, and the grant expires 24 hours after it is
            // built.
            var tx = new TxAuthorization
            {
                AuthorizationId = Guid.NewGuid(),
                SessionId = sessionResult.SessionId!.Value,
                Callsign = "N0CALL",
                MaxPowerWatts = sessionResult.Permissions.MaxPowerWatts,
                AllowedBands = sessionResult.Permissions.AllowedBands
                    .Select(b => Enum.TryParse<TxBand>("Band" + b, true, out var band) ? band : (TxBand?)null)
                    .Where(b => b.HasValue).Select(b => b!.Value).ToHashSet(),
                AllowedModes = sessionResult.Permissions.AllowedModes
                    .Select(m => Enum.TryParse<TxMode>(m, true, out var mode) ? mode : (TxMode?)null)
                    .Where(m => m.HasValue).Select(m => m!.Value).ToHashSet(),
                ValidUntil = DateTimeOffset.UtcNow.AddHours(24),
                State = TxAuthorizationState.Granted
            };

            // Not given the cancellation token, so a cancel during connect cannot interrupt this
            // step.
            await _bridgeManager.GrantTxAuthorizationAsync(tx);
            _logger?.LogInformation("TX authorization granted for desktop client");
        }
    }

    /// <summary>
    /// Disconnect from the current station.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Nothing to do when already Disconnected; every other state, including Failed and
        // Authenticated, runs the full cleanup.
        if (_state == SmartSdrClientState.Disconnected)
            return;

        // Captured before SetState overwrites _state. The server session is stopped only when a
        // connection had completed, so disconnecting from Failed or Connecting sends no stop
        // request.
        var wasConnected = _state == SmartSdrClientState.Connected;

        SetState(SmartSdrClientState.Disconnecting);
        RaiseStatus("Disconnecting...");

        await CleanupAsync();

        if (_currentSession is not null && wasConnected)
        {
            await _apiClient.StopSessionAsync(_currentSession.SessionId, cancellationToken).ConfigureAwait(false);
        }

        _currentSession = null;

        RaiseStatus("Disconnected");
        // Returns to Authenticated while the API client still holds credentials, so another
        // station can be chosen without logging in again.
        SetState(_apiClient.IsAuthenticated ? SmartSdrClientState.Authenticated : SmartSdrClientState.Disconnected);
    }

    /// <summary>
    /// Logout and clear credentials.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // DisconnectAsync returns early when already Disconnected. The final SetState moves the
        // client to Disconnected after the API logout, since disconnect alone may leave it
        // Authenticated.
        await DisconnectAsync(cancellationToken).ConfigureAwait(false);
        await _apiClient.LogoutAsync(cancellationToken).ConfigureAwait(false);
        SetState(SmartSdrClientState.Disconnected);
        RaiseStatus("Logged out");
    }

    /// <summary>
    /// Get bridge statistics.
    /// </summary>
    public BridgeStatistics GetStatistics()
    {
        // Copies the bridge statistics with the timing fields replaced. RxSeconds is whole seconds
        // since connecting, and TxSeconds adds the running transmission to the finished ones, so
        // 30 s accumulated plus 12.7 s in progress gives 42.
        var baseStats = _bridgeManager.GetStatistics();
        int rxSec = _state == SmartSdrClientState.Connected
            ? (int)(DateTimeOffset.UtcNow - _connectedAt).TotalSeconds
            : 0;

        int txSec = _txAccumulatedSeconds;
        if (_isTxActive)
        {
            txSec += (int)(DateTimeOffset.UtcNow - _txStartTime).TotalSeconds;
        }

        return baseStats with
        {
            RxSeconds = rxSec,
            TxSeconds = txSec
        };
    }

    /// <summary>
    /// Get the authenticated user's profile.
    /// </summary>
    public async Task<UserProfileResult> GetUserProfileAsync(CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        return await _apiClient.GetUserProfileAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<TransactionsResult> GetTransactionsAsync(int limit = 50, int offset = 0, CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        return await _apiClient.GetTransactionsAsync(limit, offset, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> UpdateProfileAsync(UpdateProfileRequest request, CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        return await _apiClient.UpdateProfileAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> UpdateBillingAddressAsync(UpdateBillingAddressRequest request, CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        return await _apiClient.UpdateBillingAddressAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<decimal?> GetBalanceAsync(CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        return await _apiClient.GetBalanceAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseStatusResult> GetLicenseStatusAsync(CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        return await _apiClient.GetLicenseStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseVerificationResult> VerifyCallsignAsync(string callsign, CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        return await _apiClient.VerifyCallsignAsync(callsign, cancellationToken).ConfigureAwait(false);
    }

    public async Task<SatelliteTokenResult> GetSatelliteTokenAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        return await _apiClient.GetSatelliteTokenAsync(sessionId, cancellationToken).ConfigureAwait(false);
    }

    public string ApiBaseUrl => _apiClient.BaseUrl;

    public async Task<IReadOnlyList<OwnedStationInfo>> GetMyStationsAsync(CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        return await _apiClient.GetMyStationsAsync(cancellationToken).ConfigureAwait(false);
    }

    public event Action? NavigateToProfileRequested;
    public event Action? NavigateToStationsRequested;

    /// <summary>
    /// Each navigation method only checks authentication and raises its event; with no subscriber
    /// nothing happens.
    /// </summary>
    public void NavigateToProfile()
    {
        EnsureAuthenticated();
        NavigateToProfileRequested?.Invoke();
    }

    public void NavigateToStations()
    {
        EnsureAuthenticated();
        NavigateToStationsRequested?.Invoke();
    }

    public event Action? NavigateToStationAgentRequested;

    public void NavigateToStationAgent()
    {
        EnsureAuthenticated();
        NavigateToStationAgentRequested?.Invoke();
    }

    private void EnsureAuthenticated()
    {
        if (!_apiClient.IsAuthenticated)
            throw new InvalidOperationException("Not authenticated. Call LoginAsync first.");
    }

    private async Task CleanupAsync()
    {
        // Runs unconditionally on every teardown path: the bridges stop first, then the tunnel
        // disconnects.
        await _bridgeManager.StopAsync();

        await _tunnelOrchestrator.DisconnectAsync();
    }

    private void OnTunnelStateChanged(TunnelOrchestratorState tunnelState)
    {
        _logger?.LogDebug("Tunnel state changed to {State}", tunnelState);
    }

    /// <summary>
    /// Only a loss while Connected triggers teardown. The teardown runs on the thread pool so the
    /// event handler returns at once, and it clears the session and ends in Failed without a stop
    /// request to the server.
    /// </summary>
    private void OnTunnelClosed(int reasonCode)
    {
        _logger?.LogWarning("Tunnel closed unexpectedly: {ReasonCode}", reasonCode);
        RaiseStatus($"Connection lost (code {reasonCode})");

        if (_state == SmartSdrClientState.Connected)
        {
            _ = Task.Run(async () =>
            {
                await CleanupAsync();
                _currentSession = null;
                SetState(SmartSdrClientState.Failed);
            });
        }
    }

    /// <summary>
    /// Ignores a transition to the current state, so subscribers are notified once per actual
    /// change.
    /// </summary>
    private void SetState(SmartSdrClientState newState)
    {
        if (_state != newState)
        {
            _logger?.LogDebug("State changed: {OldState} -> {NewState}", _state, newState);
            _state = newState;
            StateChanged?.Invoke(newState);
        }
    }

    private void RaiseStatus(string message)
    {
        _logger?.LogInformation("{Message}", message);
        StatusMessage?.Invoke(message);
    }

    /// <summary>
    /// A second call returns at once. The handlers are removed first, so a tunnel close during
    /// teardown cannot start the background cleanup in OnTunnelClosed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        _disposed = true;

        _tunnelOrchestrator.StateChanged -= OnTunnelStateChanged;
        _tunnelOrchestrator.TunnelClosed -= OnTunnelClosed;

        // The bridge manager, tunnel orchestrator and API client are disposed here, so this
        // instance owns them, even when the disconnect throws.
        try
        {
            await DisconnectAsync().ConfigureAwait(false);
        }
        finally
        {
            await _bridgeManager.DisposeAsync();
            await _tunnelOrchestrator.DisposeAsync();
            _apiClient.Dispose();
        }
    }

    /// <summary>
    /// Takes the first 16 of the GUID's 32 hex digits, uppercases them and groups them in fours, so
    /// 0123456789abcdef… becomes 0123-4567-89AB-CDEF.
    /// </summary>
    private static string FormatAsFlexSerial(Guid stationId)
    {
        var hex = stationId.ToString("N")[..16].ToUpperInvariant();
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
    }
}
