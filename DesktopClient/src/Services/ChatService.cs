/*
 * Wraps one SignalR connection to a chat hub and turns its server calls into plain .NET events.
 * ConnectAsync builds the connection against the hub path under the given base URL, wires four
 * server messages and the reconnect lifecycle to events, then starts it. SendMessageAsync forwards
 * text to the hub while connected, and DisconnectAsync stops and disposes the connection.
 * Connection failures are logged and reported through ConnectionStateChanged(false) rather than
 * thrown, so callers learn the outcome from that event or from IsConnected.
 */
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Services;

public sealed class ChatService : IAsyncDisposable
{
    private readonly ILogger<ChatService> _logger;
    private HubConnection? _connection;
    private readonly object _lock = new();

    // Events
    public event Action<List<ChatOnlineUser>>? OnlineUsersReceived;
    public event Action<ChatMessageItem>? MessageReceived;
    public event Action<ChatOnlineUser>? UserJoined;
    public event Action<ChatOnlineUser>? UserLeft;
    public event Action<bool>? ConnectionStateChanged;

    /// <summary>
    /// False while Connecting or Reconnecting, as well as when no connection exists.
    /// </summary>
    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    public ChatService(ILogger<ChatService> logger)
    {
        _logger = logger;
    }

    public async Task ConnectAsync(string baseUrl, string accessToken)
    {
        // Connections that are Connecting, Connected or Reconnecting are left alone, so repeated
        // calls do not open a second hub connection.
        if (_connection is not null && _connection.State != HubConnectionState.Disconnected)
            return;

        // A connection that failed to start or closed for good is released before it is replaced.
        if (_connection is not null)
            await _connection.DisposeAsync();

        var hubUrl = baseUrl.TrimEnd('/') + "/ws/chat";

        // Retries after 0, 2, 5, 10 and 30 seconds; once the fifth retry fails the client stops
        // retrying and Closed fires, leaving a Disconnected connection that the next ConnectAsync
        // replaces.
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                // SignalR allows skipping negotiation only with the WebSockets transport, which is
                // why the transport is pinned on the next line.
                options.SkipNegotiation = true;
                options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets;
                // The token is captured once here and automatic reconnects reuse it, so a new
                // token only takes effect on a freshly built connection.
                options.AccessTokenProvider = () => Task.FromResult<string?>(accessToken);
                options.Headers["X-Client-Version"] = DesktopClient.Api.ClientIdentity.HeaderValue;
            })
            .WithAutomaticReconnect(new[]
            {
                TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)
            })
            .Build();

        // Hook up server events
        _connection.On<List<ChatOnlineUser>>("OnlineUsers", users => OnlineUsersReceived?.Invoke(users));
        _connection.On<ChatMessageItem>("ChatMessage", msg => MessageReceived?.Invoke(msg));
        _connection.On<ChatOnlineUser>("UserJoined", user => UserJoined?.Invoke(user));
        _connection.On<ChatOnlineUser>("UserLeft", user => UserLeft?.Invoke(user));

        _connection.Reconnecting += _ =>
        {
            _logger.LogInformation("Chat reconnecting...");
            ConnectionStateChanged?.Invoke(false);
            return Task.CompletedTask;
        };

        _connection.Reconnected += _ =>
        {
            _logger.LogInformation("Chat reconnected");
            ConnectionStateChanged?.Invoke(true);
            return Task.CompletedTask;
        };

        _connection.Closed += _ =>
        {
            _logger.LogInformation("Chat connection closed");
            ConnectionStateChanged?.Invoke(false);
            return Task.CompletedTask;
        };

        try
        {
            await _connection.StartAsync();
            _logger.LogInformation("Chat connected to {Url}", hubUrl);
            ConnectionStateChanged?.Invoke(true);
        }
        catch (Exception ex)
        {
            // Start errors are logged and reported as false instead of being thrown to the caller.
            _logger.LogError(ex, "Failed to connect to chat hub");
            ConnectionStateChanged?.Invoke(false);
        }
    }

    public async Task SendMessageAsync(string message)
    {
        // Messages sent while not Connected, including during a reconnect, are dropped without an
        // error or a log entry.
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return;

        try
        {
            // Hub errors are only logged, so the caller cannot tell whether the message was
            // delivered.
            await _connection.InvokeAsync("SendMessage", message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send chat message");
        }
    }

    public async Task DisconnectAsync()
    {
        // Taken and cleared at once, so a second disconnect running meanwhile finds nothing to
        // stop, and the next ConnectAsync builds a fresh connection.
        var connection = Interlocked.Exchange(ref _connection, null);
        if (connection is null) return;

        try
        {
            await connection.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disconnecting chat");
        }

        // The connection is disposed even if StopAsync threw, and the false notification follows
        // whether or not the connection was up.
        await connection.DisposeAsync();
        ConnectionStateChanged?.Invoke(false);
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
    }
}

// ---------- Chat Models ----------

/// <summary>User currently online in chat (lightweight).</summary>
public record ChatOnlineUser(string UserId, string Callsign);

/// <summary>Individual chat message (used for both broadcast and private).</summary>
public record ChatMessageItem(string Id, string UserId, string Callsign, string Message, string Timestamp, bool IsPrivate, string? TargetUserId, string? TargetCallsign);
