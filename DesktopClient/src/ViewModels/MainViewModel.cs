using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using DesktopClient.Api;
using DesktopClient.Orchestration;
using DesktopClient.Services;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DesktopClient.ViewModels;

/// <summary>
/// Root ViewModel that manages navigation between login, station browser,
/// and session dashboard views.
/// </summary>
public class MainViewModel : ViewModelBase, IDisposable
{
    private readonly SmartSdrClient _client;
    private readonly InMemoryLoggerProvider? _logProvider;
    private readonly CompositeDisposable _disposables = new();

    [Reactive]
    public ViewModelBase CurrentView { get; set; }

    [Reactive]
    public bool IsConnected { get; set; }

    [Reactive]
    public string StatusText { get; set; } = "Not connected";

    [Reactive]
    public string ConnectionStateText { get; set; } = "Disconnected";

    [Reactive]
    public bool ShowLogs { get; set; }

    [Reactive]
    public bool HasUnreadMessages { get; set; }

    /// <summary>
    /// Whether the app is running in debug mode.
    /// </summary>
    public bool IsDebugMode { get; }

    /// <summary>
    /// Display string for the app version, e.g., "v0.1.0".
    /// </summary>
    public string AppVersion { get; }

    /// <summary>
    /// Observable collection of in-memory log entries for the built-in log viewer.
    /// </summary>
    public ReadOnlyObservableCollection<LogEntry>? LogEntries => _logProvider?.Entries;

    /// <summary>
    /// Clears all in-memory log entries.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ClearLogsCommand { get; }

    /// <summary>
    /// Toggles the log viewer drawer open/closed.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ToggleLogsCommand { get; }

    /// <summary>
    /// Copies all visible log entries to the system clipboard.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CopyLogsCommand { get; }

    /// <summary>
    /// Child ViewModels for each navigation target.
    /// </summary>
    public LoginViewModel Login { get; }
    public StationBrowserViewModel StationBrowser { get; }
    public SessionDashboardViewModel Dashboard { get; }
    public UserProfileViewModel UserProfile { get; }
    public StationAgentViewModel StationAgent { get; }
    public ChatViewModel Chat { get; }
    public UpdateStatusViewModel Update { get; }

    /// <summary>
    /// Creates the main view model and wires up navigation.
    /// </summary>
    public MainViewModel(
        SmartSdrClient client,
        LoginViewModel loginViewModel,
        StationBrowserViewModel stationBrowserViewModel,
        SessionDashboardViewModel dashboardViewModel,
        UserProfileViewModel userProfileViewModel,
        StationAgentViewModel stationAgentViewModel,
        ChatViewModel chatViewModel,
        UpdateStatusViewModel updateStatusViewModel,
        InMemoryLoggerProvider? logProvider = null)
    {
        _client = client;
        // This may be null. The log viewer then has no entries, and clearing or copying does
        // nothing.
        _logProvider = logProvider;
        Login = loginViewModel;
        StationBrowser = stationBrowserViewModel;
        Dashboard = dashboardViewModel;
        UserProfile = userProfileViewModel;
        StationAgent = stationAgentViewModel;
        Chat = chatViewModel;
        Update = updateStatusViewModel;

        // Subscribe to unread count changes from ChatViewModel
        Chat.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ChatViewModel.UnreadCount))
            {
                // This is recomputed only when UnreadCount changes. Any count above zero raises
                // the flag, and zero clears it.
                HasUnreadMessages = Chat.UnreadCount > 0;
            }
        };

        // This is read once at construction, so later changes to Program.IsDebugMode are not
        // reflected.
        IsDebugMode = Program.IsDebugMode;

        ClearLogsCommand = ReactiveCommand.Create(() => _logProvider?.Clear());
        ToggleLogsCommand = ReactiveCommand.Create(() => { ShowLogs = !ShowLogs; });
        CopyLogsCommand = ReactiveCommand.CreateFromTask(CopyLogsToClipboardAsync);

        AppVersion = $"v{ClientIdentity.AppVersion()}";

        // Start on login screen
        CurrentView = Login;

        // Listen to client state changes
        _client.StateChanged += OnStateChanged;
        _client.StatusMessage += OnStatusMessage;
        _client.NavigateToProfileRequested += OnNavigateToProfile;
        _client.NavigateToStationsRequested += OnNavigateToStations;
        _client.NavigateToStationAgentRequested += OnNavigateToStationAgent;
    }

    private void OnStateChanged(SmartSdrClientState state)
    {
        // Posting keeps every write to bound properties on the UI thread, whatever thread raises
        // the client event. Posts run in the order queued, so the last state raised decides the
        // final view.
        Dispatcher.UIThread.Post(() =>
        {
            ConnectionStateText = state.ToString();
            // This depends on the declaration order of SmartSdrClientState. Every value declared
            // at or after Authenticated counts as connected, so reordering the enum changes this
            // flag.
            IsConnected = state >= SmartSdrClientState.Authenticated;

            // Any state not listed keeps the current view instead of switching.
            CurrentView = state switch
            {
                SmartSdrClientState.Disconnected => Login,
                SmartSdrClientState.Authenticating => Login,
                SmartSdrClientState.Authenticated => StationBrowser,
                SmartSdrClientState.Connecting => StationBrowser,
                SmartSdrClientState.Connected => Dashboard,
                SmartSdrClientState.Disconnecting => Dashboard,
                SmartSdrClientState.Failed => StationBrowser,
                _ => CurrentView
            };

            // Auto-close chat when disconnected to prevent binding errors; this also leaves the
            // chat joined at sign-in.
            if (state == SmartSdrClientState.Disconnected && (Chat.IsOpen || Chat.IsConnected))
            {
                // A ReactiveCommand's Execute only runs when subscribed to, so the Subscribe call
                // is what actually closes the chat.
                Chat.CloseChatCommand.Execute().Subscribe();
            }

            // Auto-load stations when entering the browser
            if (state == SmartSdrClientState.Authenticated)
            {
                // This is not awaited. The view has already switched, and the stations keep
                // loading after this handler returns.
                StationBrowser.LoadStationsAsync();
                // Joined at sign-in, so messages that arrive while the panel is closed count as
                // unread.
                _ = Chat.ConnectAsync();
            }

            // Auto-update dashboard when connected
            if (state == SmartSdrClientState.Connected)
            {
                Dashboard.UpdateStatus();
            }
        });
    }

    private void OnStatusMessage(string message)
    {
        Dispatcher.UIThread.Post(() => StatusText = message);
    }

    private void OnNavigateToProfile()
    {
        Dispatcher.UIThread.Post(() =>
        {
            CurrentView = UserProfile;
            // This is not awaited, so the profile screen shows before its data arrives.
            UserProfile.LoadProfileAsync();
        });
    }

    private void OnNavigateToStations()
    {
        Dispatcher.UIThread.Post(() =>
        {
            CurrentView = StationBrowser;
        });
    }

    private void OnNavigateToStationAgent()
    {
        Dispatcher.UIThread.Post(() =>
        {
            CurrentView = StationAgent;
            StationAgent.LoadCommand.Execute().Subscribe();
        });
    }

    private async Task CopyLogsToClipboardAsync(CancellationToken cancellationToken)
    {
        var entries = LogEntries;
        // With no provider or no entries, the clipboard is left unchanged.
        if (entries == null || entries.Count == 0) return;

        var builder = new StringBuilder();
        foreach (var entry in entries)
        {
            // Each line has the timestamp to the millisecond on a 24-hour clock, then the level in
            // brackets, then the category and message.
            builder.AppendLine($"{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{entry.Level}] {entry.Category}: {entry.Message}");
        }

        // Only the classic desktop lifetime exposes a main window. Under any other lifetime, or
        // with no window or clipboard, nothing is copied and no error is raised.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var topLevel = desktop.MainWindow;
            if (topLevel?.Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(builder.ToString());
            }
        }
    }

    /// <summary>
    /// Disposes child ViewModels and detaches event handlers.
    /// </summary>
    public void Dispose()
    {
        // Detach first so later client events cannot post work that touches the child view models
        // disposed below.
        _client.StateChanged -= OnStateChanged;
        _client.StatusMessage -= OnStatusMessage;
        _client.NavigateToProfileRequested -= OnNavigateToProfile;
        _client.NavigateToStationsRequested -= OnNavigateToStations;
        _client.NavigateToStationAgentRequested -= OnNavigateToStationAgent;
        _disposables.Dispose();
        Chat.Dispose();
        Dashboard.Dispose();
        Update.Dispose();
    }
}
