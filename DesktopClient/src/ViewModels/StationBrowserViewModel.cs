using System.Reactive;
using System.Reactive.Linq;
using DesktopClient.Api;
using DesktopClient.Orchestration;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DesktopClient.ViewModels;

/// <summary>
/// Lists the stations the signed-in user can operate, marks the ones holding his own open
/// session, and connects to one in TX+RX or receive-only mode.
/// </summary>
public class StationBrowserViewModel : ViewModelBase
{
    private readonly SmartSdrClient _client;

    [Reactive] public IEnumerable<StationDisplayItem> Stations { get; set; } = [];
    [Reactive] public StationDisplayItem? SelectedStation { get; set; }
    [Reactive] public bool IsLoading { get; set; }
    [Reactive] public string? ErrorMessage { get; set; }
    /// <summary>
    /// The platform notice (maintenance or incident), shown as a banner above the list.
    /// </summary>
    [Reactive] public string? WarningMessage { get; set; }
    /// <summary>
    /// True asks for TX+RX, false for a receive-only session.
    /// </summary>
    [Reactive] public bool WantsTransmit { get; set; } = true;

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<StationDisplayItem, Unit> ConnectCommand { get; }
    public ReactiveCommand<StationDisplayItem, Unit> StopSessionCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenAccountCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenStationAgentCommand { get; }
    public ReactiveCommand<Unit, Unit> LogoutCommand { get; }

    public StationBrowserViewModel(SmartSdrClient client)
    {
        _client = client;

        RefreshCommand = ReactiveCommand.CreateFromTask(LoadStationsAsync);
        ConnectCommand = ReactiveCommand.CreateFromTask<StationDisplayItem>(ConnectAsync);
        StopSessionCommand = ReactiveCommand.CreateFromTask<StationDisplayItem>(StopSessionAsync);
        OpenAccountCommand = ReactiveCommand.Create(() => _client.NavigateToProfile());
        OpenStationAgentCommand = ReactiveCommand.Create(() => _client.NavigateToStationAgent());
        LogoutCommand = ReactiveCommand.CreateFromTask(() => _client.LogoutAsync());

        foreach (var exceptions in new[]
        {
            ConnectCommand.ThrownExceptions, StopSessionCommand.ThrownExceptions,
            OpenAccountCommand.ThrownExceptions, OpenStationAgentCommand.ThrownExceptions,
            LogoutCommand.ThrownExceptions,
        })
        {
            exceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex => ErrorMessage = ex.Message);
        }
    }

    /// <summary>
    /// Reads the notice, the user's open sessions and the stations. Failures show as ErrorMessage
    /// rather than escaping, since callers also start this without awaiting it.
    /// </summary>
    public async Task LoadStationsAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            WarningMessage = await _client.GetPlatformNoticeTextAsync();
            var sessions = await _client.GetMyActiveSessionsAsync();
            var stations = await _client.GetStationsAsync();
            Stations = stations
                .Select(s => new StationDisplayItem(s, sessions.FirstOrDefault(a => a.StationId == Guid.Parse(s.StationId))))
                .ToList();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not load stations: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ConnectAsync(StationDisplayItem item)
    {
        var station = item.Station;
        // "Rx" asks the server for a listen-only session.
        await _client.ConnectToStationAsync(
            Guid.Parse(station.StationId), station.Name, station.RadioModel,
            requestTx: WantsTransmit, hasSatellite: station.HasSatellite,
            sessionMode: WantsTransmit ? null : "Rx");
    }

    private async Task StopSessionAsync(StationDisplayItem item)
    {
        if (item.ActiveSession is null)
            return;
        if (await _client.ForceStopSessionAsync(item.ActiveSession.SessionId))
            await LoadStationsAsync();
        else
            ErrorMessage = "The session could not be stopped.";
    }
}
