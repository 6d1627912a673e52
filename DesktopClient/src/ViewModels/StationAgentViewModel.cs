/*
 * Backs a station-agent screen. It fetches the user's stations, keeps only those whose assigned
 * radios share a serial number with radios the agent manager finds on this machine, and offers
 * enable and disable commands for the selected one. Enable and Disable share the IsBusy flag,
 * which gates both commands and is cleared both in finally blocks and in the exception handlers.
 * Agent state flows back through the manager's StatusChanged event, which is posted to the UI
 * thread, where RefreshStatus copies it into display properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using DesktopClient.Api;
using DesktopClient.Orchestration;
using DesktopClient.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using StationAgent.Core;

namespace DesktopClient.ViewModels;

/// <summary>
/// Lists the user's owned stations, cross-references the radios the backend has assigned to
/// each one vs. what this machine can discover on its LAN, and lets the user enable/disable
/// the station agent for one of them.
/// </summary>
public class StationAgentViewModel : ViewModelBase
{
    private readonly SmartSdrClient _client;
    private readonly IStationAgentManager _agentManager;

    [Reactive] public ObservableCollection<OwnedStationInfo> MyStations { get; set; } = new();
    [Reactive] public OwnedStationInfo? SelectedStation { get; set; }
    [Reactive] public bool IsLoading { get; set; }
    [Reactive] public bool IsBusy { get; set; }
    [Reactive] public string? ErrorMessage { get; set; }
    [Reactive] public bool AgentEnabled { get; set; }
    [Reactive] public string StatusText { get; set; } = "Disabled";
    [Reactive] public string? EnabledStationName { get; set; }
    [Reactive] public string? LocalRadioSummary { get; set; } = "Looking for a FlexRadio on this network…";

    public ReactiveCommand<Unit, Unit> LoadCommand { get; }
    public ReactiveCommand<Unit, Unit> EnableCommand { get; }
    public ReactiveCommand<Unit, Unit> DisableCommand { get; }
    public ReactiveCommand<Unit, Unit> BackCommand { get; }

    public StationAgentViewModel(SmartSdrClient client, IStationAgentManager agentManager)
    {
        _client = client;
        _agentManager = agentManager;

        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        // Exceptions from LoadAsync reach the user only as ErrorMessage text, and its finally
        // block has already cleared IsLoading by then.
        LoadCommand.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex => ErrorMessage = ex.Message);

        // Enabling requires a selected station and no operation in flight, and the combined
        // observable re-evaluates whenever either property changes.
        EnableCommand = ReactiveCommand.CreateFromTask(
            EnableAsync,
            this.WhenAnyValue(x => x.SelectedStation, x => x.IsBusy, (s, busy) => s is not null && !busy)
                .ObserveOn(RxApp.MainThreadScheduler));
        // Clearing IsBusy here as well ensures a failed enable cannot leave both commands
        // disabled.
        EnableCommand.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex =>
        {
            ErrorMessage = ex.Message;
            IsBusy = false;
        });

        // Disable depends only on IsBusy, so it can run with no selection and even when the agent
        // is already disabled.
        DisableCommand = ReactiveCommand.CreateFromTask(
            DisableAsync,
            this.WhenAnyValue(x => x.IsBusy, busy => !busy).ObserveOn(RxApp.MainThreadScheduler));
        DisableCommand.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex =>
        {
            ErrorMessage = ex.Message;
            IsBusy = false;
        });

        BackCommand = ReactiveCommand.Create(() => _client.NavigateToStations());

        // The handler is attached before the first RefreshStatus so that status changes after
        // construction are not missed, and the screen reflects the current agent state before any
        // load.
        _agentManager.StatusChanged += OnAgentStatusChanged;
        RefreshStatus();
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var myStations = await _client.GetMyStationsAsync(cancellationToken);
            var localRadios = _agentManager.GetLocalRadios();

            // With one radio the summary shows its model, serial and IP address, while with two or
            // more it shows only the count.
            LocalRadioSummary = localRadios.Count switch
            {
                0 => "No FlexRadio found on this network yet — the agent must run at the station site.",
                1 => $"Found {localRadios[0].Model} ({localRadios[0].SerialNumber}) at {localRadios[0].IpAddress}",
                _ => $"Found {localRadios.Count} radios on this network",
            };

            // Serials are compared without regard to case. A station is kept if any of its radios
            // matches, so a station with radios A and B is usable when only B is on the LAN.
            var localSerials = localRadios.Select(r => r.SerialNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var usable = myStations
                .Where(s => s.Radios.Any(r => localSerials.Contains(r.SerialNumber)))
                .ToList();

            // The collection is replaced rather than cleared and refilled, which raises a change
            // notification for MyStations itself.
            MyStations = new ObservableCollection<OwnedStationInfo>(usable);

            // These messages separate owning no stations from owning stations whose radios are
            // absent here. When usable stations exist, ErrorMessage stays null from the start of
            // the method.
            if (myStations.Count == 0)
            {
                ErrorMessage = "You don't own any stations. Register a station first.";
            }
            else if (usable.Count == 0)
            {
                ErrorMessage = localRadios.Count == 0
                    ? "No FlexRadio detected on this network. Run this app on a machine at the station, on the same LAN as the radio."
                    : "The radio(s) on this network are not assigned to any station you own. Assign the radio to a station first.";
            }

            // Pre-select the station the agent is currently running for.
            var enabledId = _agentManager.StationId;
            if (enabledId.HasValue)
            {
                // If the enabled station was filtered out, this yields null and the next line
                // falls back to the first usable station.
                SelectedStation = MyStations.FirstOrDefault(s => s.Id == enabledId);
            }
            SelectedStation ??= MyStations.FirstOrDefault();
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task EnableAsync()
    {
        var station = SelectedStation;
        if (station is null) return;

        var localRadios = _agentManager.GetLocalRadios();
        // Local radios are queried again because the network may have changed since LoadAsync. The
        // first local radio that matches any of the station's serials is chosen.
        var match = localRadios.FirstOrDefault(lr =>
            station.Radios.Any(sr => string.Equals(sr.SerialNumber, lr.SerialNumber, StringComparison.OrdinalIgnoreCase)));
        if (match is null)
        {
            // This path leaves IsBusy untouched, so the command stays available for a retry.
            ErrorMessage = "That station's radio is no longer visible on this network.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _agentManager.EnableAsync(station.Id, station.Name, match);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DisableAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _agentManager.DisableAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OnAgentStatusChanged()
    {
        // The event may fire from a worker thread —
        // marshal the property updates back to the UI thread.
        Dispatcher.UIThread.Post(RefreshStatus);
    }

    private void RefreshStatus()
    {
        AgentEnabled = _agentManager.IsEnabled;
        EnabledStationName = _agentManager.StationName;
        // Engine state matters only while the agent is enabled, and any unlisted state is shown as
        // "Unknown".
        StatusText = _agentManager.IsEnabled
            ? _agentManager.EngineState switch
            {
                AgentEngineState.Online => $"Online — serving {_agentManager.StationName}",
                AgentEngineState.ConnectingToControlPlane => "Connecting to control plane…",
                AgentEngineState.Stopped => "Enabled (starting…)",
                _ => "Unknown",
            }
            : "Disabled";
    }
}
