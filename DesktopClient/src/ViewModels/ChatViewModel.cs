using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Threading;
using DesktopClient.Api;
using DesktopClient.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DesktopClient.ViewModels;

public record ChatDisplayMessage(string Callsign, string Text, DateTime Timestamp, bool IsPrivate);

public class ChatViewModel : ViewModelBase, IDisposable
{
    private readonly ChatService _chatService;
    private readonly ControlPlaneApiClient _apiClient;
    private const int MaxMessages = 200;

    [Reactive] public bool IsOpen { get; set; }
    [Reactive] public bool IsConnected { get; set; }
    [Reactive] public string InputText { get; set; } = "";
    [Reactive] public int OnlineCount { get; set; }
    [Reactive] public int UnreadCount { get; set; }

    public ObservableCollection<ChatDisplayMessage> Messages { get; } = new();
    public ObservableCollection<ChatOnlineUser> OnlineUsers { get; } = new();

    public ReactiveCommand<Unit, Unit> ToggleChatCommand { get; }
    public ReactiveCommand<Unit, Unit> SendMessageCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseChatCommand { get; }

    public ChatViewModel(ChatService chatService, ControlPlaneApiClient apiClient)
    {
        _chatService = chatService;
        _apiClient = apiClient;

        // Send command: enabled when input is non-empty and connected
        var canSend = this.WhenAnyValue(
            x => x.InputText,
            x => x.IsConnected,
            (text, connected) => !string.IsNullOrWhiteSpace(text) && connected);

        ToggleChatCommand = ReactiveCommand.CreateFromTask(ToggleChatAsync);
        SendMessageCommand = ReactiveCommand.CreateFromTask(SendMessageAsync, canSend);
        CloseChatCommand = ReactiveCommand.CreateFromTask(CloseChatAsync);

        // Subscribe to ChatService events
        _chatService.MessageReceived += OnMessageReceived;
        _chatService.OnlineUsersReceived += OnOnlineUsersReceived;
        _chatService.UserJoined += OnUserJoined;
        _chatService.UserLeft += OnUserLeft;
        _chatService.ConnectionStateChanged += OnConnectionStateChanged;
    }

    private async Task ToggleChatAsync(System.Threading.CancellationToken ct)
    {
        if (IsOpen)
        {
            // Closing also disconnects, so reopening has to connect again.
            await CloseChatAsync(ct);
        }
        else
        {
            IsOpen = true;
            UnreadCount = 0;
            if (!IsConnected)
                await ConnectAsync();
        }
    }

    private async Task CloseChatAsync(System.Threading.CancellationToken ct)
    {
        IsOpen = false;
        await _chatService.DisconnectAsync();
    }

    public async Task ConnectAsync()
    {
        var token = _apiClient.AccessToken;
        // Without an access token this returns without connecting, so IsConnected stays false and
        // sending stays disabled.
        if (string.IsNullOrEmpty(token)) return;
        await _chatService.ConnectAsync(_apiClient.BaseUrl, token);
    }

    private async Task SendMessageAsync(System.Threading.CancellationToken ct)
    {
        var text = InputText.Trim();
        if (string.IsNullOrEmpty(text)) return;
        // Clearing the input before the await also disables sending through canSend.
        InputText = "";
        await _chatService.SendMessageAsync(text);
    }

    private void OnMessageReceived(ChatMessageItem msg)
    {
        // Service events may be raised off the UI thread, so every handler posts its changes to
        // the UI thread, where the bound collections and properties must be changed.
        Dispatcher.UIThread.Post(() =>
        {
            // If the timestamp cannot be parsed, the message shows the local time it arrived
            // instead.
            var ts = DateTimeOffset.TryParse(msg.Timestamp, out var parsed)
                ? parsed.LocalDateTime
                : DateTime.Now;

            Messages.Add(new ChatDisplayMessage(
                msg.Callsign, msg.Message, ts, msg.IsPrivate));

            // Drops the oldest messages first, so the list never holds more than 200 entries.
            while (Messages.Count > MaxMessages)
                Messages.RemoveAt(0);

            // Only messages that arrive while the panel is closed count as unread; opening the
            // panel resets the count.
            if (!IsOpen)
                UnreadCount++;
        });
    }

    private void OnOnlineUsersReceived(System.Collections.Generic.List<ChatOnlineUser> users)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // A full user list replaces the current one.
            OnlineUsers.Clear();
            foreach (var u in users) OnlineUsers.Add(u);
            OnlineCount = users.Count;
        });
    }

    private void OnUserJoined(ChatOnlineUser user)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Duplicate joins are ignored by UserId, and the count is taken from the list so a
            // repeated join cannot inflate it.
            if (!OnlineUsers.Any(u => u.UserId == user.UserId))
                OnlineUsers.Add(user);
            OnlineCount = OnlineUsers.Count;
        });
    }

    private void OnUserLeft(ChatOnlineUser user)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var existing = OnlineUsers.FirstOrDefault(u => u.UserId == user.UserId);
            if (existing is not null) OnlineUsers.Remove(existing);
            OnlineCount = OnlineUsers.Count;
        });
    }

    private void OnConnectionStateChanged(bool connected)
    {
        Dispatcher.UIThread.Post(() => IsConnected = connected);
    }

    /// <summary>
    /// Detaching the handlers lets the service stop calling into this view model.
    /// </summary>
    public void Dispose()
    {
        _chatService.MessageReceived -= OnMessageReceived;
        _chatService.OnlineUsersReceived -= OnOnlineUsersReceived;
        _chatService.UserJoined -= OnUserJoined;
        _chatService.UserLeft -= OnUserLeft;
        _chatService.ConnectionStateChanged -= OnConnectionStateChanged;
    }
}
