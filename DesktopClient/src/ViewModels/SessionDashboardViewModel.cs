/*
 * Shows a live view of the client's session, tunnel and traffic counters by copying snapshots from
 * the SmartSdrClient, and optionally the UpnpManager, into reactive properties. The copy runs once
 * at construction and then once a second on the main-thread scheduler. UpdateStatus overwrites
 * each property from fresh reads, so the view changes only on a timer tick or an explicit call.
 * One command ends the session and is disabled while it runs. The other fetches a satellite token
 * and opens the resulting address with the shell. Disposing stops the polling.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using DesktopClient.Orchestration;
using DesktopClient.Services;
using System.Threading;
using System.Threading.Tasks;

namespace DesktopClient.ViewModels;

/// <summary>
/// ViewModel for the session dashboard showing connection status.
/// </summary>
public class SessionDashboardViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Supplies the session, tunnel status and statistics that are polled, and carries out the
    /// disconnect and token requests.
    /// </summary>
    private readonly SmartSdrClient _client;
    /// <summary>
    /// When null, the UPnP properties keep their defaults: false, zero and empty strings.
    /// </summary>
    private readonly UpnpManager? _upnpManager;
    /// <summary>
    /// Holds the one-second timer subscription, so disposing it stops all further polling.
    /// </summary>
    private readonly CompositeDisposable _disposables = new();

    [Reactive]
    public string StationName { get; set; } = string.Empty;

    [Reactive]
    public bool TxAllowed { get; set; }

    [Reactive]
    public bool HasSatellite { get; set; }

    [Reactive]
    public bool TunnelConnected { get; set; }

    [Reactive]
    public bool DiscoveryActive { get; set; }

    [Reactive]
    public bool RuntimeActive { get; set; }

    [Reactive]
    public bool TcpActive { get; set; }

    [Reactive]
    public TimeSpan Uptime { get; set; }

    [Reactive]
    public string GatewayEndpoint { get; set; } = string.Empty;

    [Reactive]
    public bool IsDisconnecting { get; set; }

    [Reactive]
    public bool IsRxOnly { get; set; }

    [Reactive]
    public int RxSeconds { get; set; }

    [Reactive]
    public int TxSeconds { get; set; }

    // Discovery statistics
    [Reactive]
    public long DiscoveryRequests { get; set; }

    [Reactive]
    public long DiscoveryAnnouncements { get; set; }

    // Runtime statistics
    [Reactive]
    public long RuntimeClientToGateway { get; set; }

    [Reactive]
    public long RuntimeGatewayToClient { get; set; }

    // TCP statistics
    [Reactive]
    public int TcpConnectionsTotal { get; set; }

    [Reactive]
    public int TcpConnectionsActive { get; set; }

    [Reactive]
    public long TcpBytesSent { get; set; }

    [Reactive]
    public long TcpBytesReceived { get; set; }

    // Audio statistics
    [Reactive]
    public long AudioRxPacketsReceived { get; set; }

    [Reactive]
    public long AudioRxPacketsDropped { get; set; }

    // Waterfall statistics
    [Reactive]
    public long WaterfallFramesReceived { get; set; }

    [Reactive]
    public long WaterfallFramesDropped { get; set; }

    [Reactive]
    public double WaterfallFps { get; set; }

    // FFT statistics
    [Reactive]
    public long FFTFramesReceived { get; set; }

    [Reactive]
    public long FFTFramesDropped { get; set; }

    [Reactive]
    public double FFTFps { get; set; }

    // Meter statistics
    [Reactive]
    public long MeterPacketsReceived { get; set; }

    [Reactive]
    public long MeterPacketsDropped { get; set; }

    // Aggregate statistics
    [Reactive]
    public long TotalDropped { get; set; }

    // UPnP statistics
    [Reactive]
    public bool UpnpEnabled { get; set; }

    [Reactive]
    public bool UpnpAvailable { get; set; }

    [Reactive]
    public int UpnpMappedPorts { get; set; }

    [Reactive]
    public string UpnpPublicIp { get; set; } = string.Empty;

    [Reactive]
    public string UpnpStatusMessage { get; set; } = string.Empty;

    public ReactiveCommand<Unit, Unit> DisconnectCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenSatelliteCommand { get; }

    /// <summary>
    /// The timer is observed on RxApp.MainThreadScheduler so that every property write, and the
    /// change notification it raises, happens on the UI thread.
    /// </summary>
    public SessionDashboardViewModel(SmartSdrClient client, UpnpManager? upnpManager = null)
    {
        _client = client;
        _upnpManager = upnpManager;

        // Inverting IsDisconnecting disables the command from the moment DisconnectAsync sets the
        // flag until its finally block clears it, so a second disconnect cannot start meanwhile.
        var canDisconnect = this.WhenAnyValue(x => x.IsDisconnecting)
            .Select(x => !x);

        DisconnectCommand = ReactiveCommand.CreateFromTask(
            DisconnectAsync,
            canDisconnect);

        // Follows the last polled HasSatellite value, so enabling can lag the session by up to one
        // tick.
        var canOpenSatellite = this.WhenAnyValue(x => x.HasSatellite);

        OpenSatelliteCommand = ReactiveCommand.CreateFromTask(
            OpenSatelliteAsync,
            canOpenSatellite);

        // Update status periodically
        Observable.Interval(TimeSpan.FromSeconds(1))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => UpdateStatus())
            .DisposeWith(_disposables);

        // Initial update
        UpdateStatus();
    }

    /// <summary>
    /// Properties read from the session are left untouched when there is no session, so after it
    /// ends StationName and the rest keep their last values.
    /// </summary>
    public void UpdateStatus()
    {
        var session = _client.CurrentSession;
        var tunnelStatus = _client.TunnelStatus;

        if (session is not null)
        {
            StationName = session.StationName;
            TxAllowed = session.Permissions.TxAllowed;
            GatewayEndpoint = session.GatewayEndpoint;
            HasSatellite = session.HasSatellite;
            // This is an exact, case-sensitive comparison, so a mode of "rxonly" yields false.
            IsRxOnly = session.SessionMode == "RxOnly";
        }

        TunnelConnected = tunnelStatus.IsConnected;
        DiscoveryActive = tunnelStatus.DiscoveryActive;
        RuntimeActive = tunnelStatus.RuntimeActive;
        TcpActive = tunnelStatus.TcpActive;
        // A null uptime is shown as zero.
        Uptime = tunnelStatus.Uptime ?? TimeSpan.Zero;

        // Get bridge statistics
        var stats = _client.GetStatistics();
        // GetStatistics is called once per update, so every counter below comes from the same
        // snapshot object.
        RxSeconds = stats.RxSeconds;
        TxSeconds = stats.TxSeconds;
        DiscoveryRequests = stats.DiscoveryRequestsForwarded;
        DiscoveryAnnouncements = stats.DiscoveryAnnouncementsReceived;
        RuntimeClientToGateway = stats.RuntimePacketsClientToGateway;
        RuntimeGatewayToClient = stats.RuntimePacketsGatewayToClient;
        TcpConnectionsTotal = stats.TcpConnectionsTotal;
        TcpConnectionsActive = stats.TcpConnectionsActive;
        TcpBytesSent = stats.TcpBytesSent;
        TcpBytesReceived = stats.TcpBytesReceived;
        AudioRxPacketsReceived = stats.AudioRxPacketsReceived;
        AudioRxPacketsDropped = stats.AudioRxPacketsDropped;
        WaterfallFramesReceived = stats.WaterfallFramesReceived;
        WaterfallFramesDropped = stats.WaterfallFramesDropped;
        WaterfallFps = stats.WaterfallFps;
        FFTFramesReceived = stats.FFTFramesReceived;
        FFTFramesDropped = stats.FFTFramesDropped;
        FFTFps = stats.FFTFps;
        MeterPacketsReceived = stats.MeterPacketsReceived;
        MeterPacketsDropped = stats.MeterPacketsDropped;
        // Taken from the statistics as-is rather than summed here from the dropped counters above.
        TotalDropped = stats.TotalDropped;

        // Get UPnP statistics
        if (_upnpManager != null)
        {
            var upnpStatus = _upnpManager.Status;
            UpnpEnabled = upnpStatus.IsEnabled;
            UpnpAvailable = upnpStatus.IsAvailable;
            UpnpMappedPorts = upnpStatus.MappedPortCount;
            // A missing public address is shown as an empty string.
            UpnpPublicIp = upnpStatus.PublicIpAddress?.ToString() ?? string.Empty;
            UpnpStatusMessage = upnpStatus.StatusMessage ?? string.Empty;
        }
    }

    /// <summary>
    /// Returns quietly when there is no session, when the token request reports failure, or when
    /// any exception occurs, so the user gets no feedback in those cases.
    /// </summary>
    private async Task OpenSatelliteAsync(CancellationToken cancellationToken)
    {
        var session = _client.CurrentSession;
        if (session is null)
            return;

        try
        {
            // After this await the method may continue off the UI thread, which is harmless only
            // because no properties are set afterwards.
            var result = await _client.GetSatelliteTokenAsync(session.SessionId, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
                return;

            // Plain concatenation adds no separator, so any slash between the base address and the
            // returned path must already be in one of them.
            var url = $"{_client.ApiBaseUrl}{result.Url}";
            // UseShellExecute hands the address to the operating system's default handler instead
            // of trying to run it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    private async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // Set before the await so the command is disabled while the request is still in flight.
        IsDisconnecting = true;
        try
        {
            // The await has no ConfigureAwait(false), so the finally block normally resumes on the
            // captured UI context when it resets the flag.
            await _client.DisconnectAsync(cancellationToken);
        }
        finally
        {
            // Runs even if the disconnect throws or is cancelled, so the command becomes usable
            // again.
            IsDisconnecting = false;
        }
    }

    public void Dispose()
    {
        // Disposes only the polling subscription.
        _disposables.Dispose();
    }
}
