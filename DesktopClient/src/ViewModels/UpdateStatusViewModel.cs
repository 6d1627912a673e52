/*
 * Mirrors the update coordinator's state into the button's visibility, text and tooltip, and turns
 * a click into an install attempt. The constructor subscribes to StateChanged only when a
 * coordinator exists. Each state is posted to the UI thread before Show maps it. Dispose removes
 * the handler again.
 */
using System.Reactive;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using DesktopClient.Updates;
using DesktopClient.Updates.Install;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DesktopClient.ViewModels;

/// <summary>
/// The status-bar Update button: shows a download in progress, a verified update ready to
/// install, or a failed download, and quits the app when the installer asks for it. A build
/// without self-update never shows it.
/// </summary>
public class UpdateStatusViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Null when AppUpdates has no coordinator; InstallAsync and Dispose check for that.
    /// </summary>
    private readonly AppUpdateCoordinator? _coordinator;

    [Reactive] public bool IsUpdateAvailable { get; set; }
    [Reactive] public string ButtonText { get; set; } = "Update";
    [Reactive] public string? TooltipText { get; set; }

    public ReactiveCommand<Unit, Unit> InstallCommand { get; }

    public UpdateStatusViewModel(AppUpdates updates)
    {
        _coordinator = updates.Coordinator;
        InstallCommand = ReactiveCommand.CreateFromTask(InstallAsync);
        if (_coordinator is not null)
            _coordinator.StateChanged += OnUpdateStateChanged;
    }

    // The coordinator raises this on pool threads.
    private void OnUpdateStateChanged(UpdateState state) => Dispatcher.UIThread.Post(() => Show(state));

    private void Show(UpdateState state)
    {
        // Idle hides the button and every other state shows it, Failed included. Downloading
        // formats its fraction with P0, so 0.42 shows as about 42 %, with the sign placed by the
        // current culture.
        IsUpdateAvailable = state is not UpdateState.Idle;
        (ButtonText, TooltipText) = state switch
        {
            UpdateState.Downloading d => ($"Downloading {d.Version} ({d.Fraction:P0})", "The update is being downloaded"),
            UpdateState.Ready r => ("Quit to update", $"Version {r.Version} is ready to install"),
            UpdateState.Failed f => ("Update failed", f.Reason),
            _ => ("Update", null),
        };
    }

    private async Task InstallAsync()
    {
        if (_coordinator is null)
            return;
        // Only QuitNow ends the app. The other two outcomes keep it running and put their reason
        // in the tooltip, which the next state change overwrites.
        switch (await _coordinator.InstallAsync())
        {
            case InstallStart.QuitNow:
                (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
                break;
            case InstallStart.HandedOver handedOver:
                TooltipText = handedOver.Reason;
                break;
            case InstallStart.NotStarted notStarted:
                TooltipText = notStarted.Reason;
                break;
        }
    }

    public void Dispose()
    {
        // Without this the coordinator's event keeps a reference to this instance and keeps
        // calling it.
        if (_coordinator is not null)
            _coordinator.StateChanged -= OnUpdateStateChanged;
    }
}
