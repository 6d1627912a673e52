/*
 * Keeps at most one station agent engine alive and persists what is needed to restart it later.
 * EnableAsync, DisableAsync and AutoStartAsync each hold the same single-permit semaphore, so
 * starts and stops cannot interleave. Each of them raises StatusChanged from its finally block
 * after releasing it, even on an early return or an exception. EnableAsync writes the station id,
 * name, radio serial, radio IP and the enabled flag to settings, and stores the key in credential
 * storage; AutoStartAsync uses those to restart the engine on a later launch. LAN discovery starts
 * on first use and runs until disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ConnectivityPlane.UPnP;
using DesktopClient.Api;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StationAgent.Core;
using StationAgent.Core.Gateway;

namespace DesktopClient.Services;

/// <summary>
/// Runs the station agent engine inside the desktop client process: discovers radios
/// on the LAN, provisions a station key and starts the engine for the chosen radio.
/// </summary>
public sealed class StationAgentManager : IStationAgentManager, IAsyncDisposable
{
    /// <summary>
    /// Every engine receives this as its DataDir, a folder under the user's application data
    /// folder.
    /// </summary>
    private static readonly string AgentDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RemoteFlex", "agent");

    private readonly IAppSettingsService _settings;
    private readonly ICredentialStorage _credentials;
    private readonly ControlPlaneApiClient _apiClient;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// The client's own UPnP search target, so the agent asks the same router.
    /// </summary>
    private readonly string _upnpSearchEndpoint;
    /// <summary>
    /// Single permit: only one of Enable, Disable or AutoStart runs at a time, so two callers
    /// cannot each start an engine.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Null whenever no engine is running; EngineState and ActiveSessionCount then report Stopped
    /// and 0.
    /// </summary>
    private StationAgentEngine? _engine;
    private LanRadioDiscovery? _discovery;

    public StationAgentManager(
        IAppSettingsService settings,
        ICredentialStorage credentials,
        ControlPlaneApiClient apiClient,
        ILoggerFactory loggerFactory,
        IOptions<UpnpOptions> upnpOptions)
    {
        _settings = settings;
        _credentials = credentials;
        _apiClient = apiClient;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<StationAgentManager>();
        _upnpSearchEndpoint = upnpOptions.Value.SearchEndpoint;
    }

    public bool IsEnabled => _settings.StationAgentEnabled;
    /// <summary>
    /// Null when the setting is missing or is not a valid Guid, which AutoStartAsync treats as
    /// missing.
    /// </summary>
    public Guid? StationId
        => Guid.TryParse(_settings.StationAgentStationId, out var id) ? id : null;
    public string? StationName => _settings.StationAgentStationName;
    public AgentEngineState EngineState => _engine?.State ?? AgentEngineState.Stopped;
    public int ActiveSessionCount => _engine?.ActiveSessionCount ?? 0;

    public event Action? StatusChanged;

    public IReadOnlyList<LanRadio> GetLocalRadios()
    {
        // The first call creates and starts discovery; later calls read from the instance that is
        // already running.
        EnsureDiscovery();
        return _discovery!.GetRadios();
    }

    private void EnsureDiscovery()
    {
        if (_discovery is not null)
            return;
        _discovery = new LanRadioDiscovery(
            _loggerFactory.CreateLogger<LanRadioDiscovery>());
        // Changes to the radio list are reported through the same StatusChanged event as engine
        // state changes.
        _discovery.RadiosChanged += () => StatusChanged?.Invoke();
        _discovery.Start();
    }

    public async Task EnableAsync(Guid stationId, string? stationName, LanRadio radio,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The old engine is stopped before a new key is provisioned, so it does not keep
            // running with a key that is being replaced.
            await StopEngineAsync();

            // Provision (or rotate) the station key.
            var key = await _apiClient.ProvisionStationAgentKeyAsync(stationId, ct);
            // If provisioning throws, nothing below runs: the settings keep their previous values
            // and no engine is running, though StatusChanged still fires.
            _credentials.SaveStationAgentKey(key);

            _settings.StationAgentStationId = stationId.ToString();
            _settings.StationAgentStationName = stationName;
            _settings.StationAgentRadioSerial = radio.SerialNumber;
            _settings.StationAgentRadioIp = radio.IpAddress;
            _settings.StationAgentEnabled = true;

            // StartEngine reads the radio serial and IP back from settings, so they must be
            // written before this call.
            StartEngine(stationId, key);

            _logger.LogInformation(
                "Station Agent enabled for {StationName} ({StationId}) serving {Model} {Serial} at {Ip}",
                stationName, stationId, radio.Model, radio.SerialNumber, radio.IpAddress);
        }
        finally
        {
            _gate.Release();
            // Raised after Release, so a handler that calls back into this manager does not wait
            // on the gate.
            StatusChanged?.Invoke();
        }
    }

    public async Task DisableAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await StopEngineAsync();
            _settings.StationAgentEnabled = false;
            // The key is cleared along with the flag, so AutoStartAsync cannot restart the engine
            // until EnableAsync provisions a new key.
            _credentials.ClearStationAgentKey();
            _logger.LogInformation("Station Agent disabled");
        }
        finally
        {
            _gate.Release();
            StatusChanged?.Invoke();
        }
    }

    public async Task AutoStartAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Nothing to do if an engine is already running or the agent was never enabled.
            if (_engine is not null || !_settings.StationAgentEnabled)
                return;

            var stationId = StationId;
            var key = _credentials.LoadStationAgentKey();
            if (stationId is null || string.IsNullOrEmpty(key))
            {
                _logger.LogWarning("Station Agent enabled but station id or key missing; disabling");
                // The flag is turned off so later launches skip this until EnableAsync is called
                // again.
                _settings.StationAgentEnabled = false;
                return;
            }

            StartEngine(stationId.Value, key);
            _logger.LogInformation("Station Agent auto-started for {StationName}", StationName);
        }
        finally
        {
            _gate.Release();
            StatusChanged?.Invoke();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopEngineAsync();
        if (_discovery is not null)
            await _discovery.DisposeAsync();
        _gate.Dispose();
    }

    private void StartEngine(Guid stationId, string agentKey)
    {
        var options = new AgentEngineOptions
        {
            ControlPlaneUrl = _apiClient.BaseUrl.TrimEnd('/'),
            StationId = stationId,
            AgentKey = agentKey,
            DataDir = AgentDataDir,
            RadioSerial = _settings.StationAgentRadioSerial,
            RadioIpAddress = _settings.StationAgentRadioIp,
            UpnpSearchEndpoint = _upnpSearchEndpoint,
        };
        var controller = new LoggingAgentSessionController(
            _loggerFactory.CreateLogger<LoggingAgentSessionController>());

        var engine = new StationAgentEngine(options, controller, _loggerFactory);
        engine.StateChanged += OnEngineStateChanged;
        // Stored before starting, so the status properties and the StateChanged handler see this
        // engine.
        _engine = engine;

        // The engine keeps running (and retrying) after this call returns.
        try
        {
            // The task is discarded, so the catch only sees exceptions thrown before StartAsync
            // returns its task; later faults stay inside that task.
            _ = engine.StartAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Station Agent failed to start");
            _engine = null;
            engine.StateChanged -= OnEngineStateChanged;
        }
    }

    private async Task StopEngineAsync()
    {
        if (_engine is null)
            return;
        // The field is cleared and the handler detached before disposal, so the properties already
        // report Stopped and shutdown state changes raise no StatusChanged.
        var engine = _engine;
        _engine = null;
        engine.StateChanged -= OnEngineStateChanged;
        try
        {
            await engine.DisposeAsync();
        }
        catch (Exception ex)
        {
            // Disposal errors are logged and swallowed so that Enable and Disable carry on.
            _logger.LogWarning(ex, "Error stopping station agent engine");
        }
    }

    private void OnEngineStateChanged(AgentEngineState _) => StatusChanged?.Invoke();
}
