/*
 * Prints a client's state to the console: a banner, command help, connection and session details,
 * bridge counters and a station table, each read from the SmartSdrClient passed to the
 * constructor. Start subscribes handlers to the client's StatusMessage and StateChanged events,
 * and Stop removes the same handlers, so the two calls are meant to be paired. While subscribed,
 * each status message is echoed with a local-time stamp, while state changes print nothing. The
 * Print methods can be called at any time and write only to Console.
 */
using DesktopClient.Orchestration;

namespace DesktopClient.Ui;

/// <summary>
/// Provides console-based status display and user interaction for the SmartSDR client.
/// </summary>
public sealed class ConsoleStatusDisplay
{
    private readonly SmartSdrClient _client;
    /// <summary>
    /// Nullable because Stop disposes it only when set and then clears it, so a repeated Stop does
    /// nothing more.
    /// </summary>
    private Timer? _statusTimer;

    public ConsoleStatusDisplay(SmartSdrClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Print the welcome banner.
    /// </summary>
    public void PrintWelcome()
    {
        Console.WriteLine();
        Console.WriteLine("==============================================");
        Console.WriteLine("  RemoteFlex SmartSDR Client");
        Console.WriteLine("  Compatible with FlexRadio SmartSDR");
        Console.WriteLine("==============================================");
        Console.WriteLine();
    }

    /// <summary>
    /// Print available commands.
    /// </summary>
    public void PrintHelp()
    {
        Console.WriteLine("Commands:");
        Console.WriteLine("  login [email]  - Authenticate with the server");
        Console.WriteLine("  stations       - List available stations");
        Console.WriteLine("  connect <id>   - Connect to a station");
        Console.WriteLine("  disconnect     - Disconnect from current session");
        Console.WriteLine("  status         - Show current connection status");
        Console.WriteLine("  stats          - Show bridge statistics");
        Console.WriteLine("  logout         - Logout and exit");
        Console.WriteLine("  quit/exit      - Exit without logout");
        Console.WriteLine("  help           - Show this help");
        Console.WriteLine();
    }

    /// <summary>
    /// Start the status display.
    /// </summary>
    public void Start()
    {
        // Calling Start twice adds each handler twice, so every status message would print twice
        // until Stop has been called twice.
        _client.StatusMessage += OnStatusMessage;
        _client.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Stop the status display.
    /// </summary>
    public void Stop()
    {
        _client.StatusMessage -= OnStatusMessage;
        _client.StateChanged -= OnStateChanged;

        // The null-conditional call lets Stop run whether or not a timer exists.
        _statusTimer?.Dispose();
        _statusTimer = null;
    }

    /// <summary>
    /// Print current status.
    /// </summary>
    public void PrintStatus()
    {
        Console.WriteLine();
        Console.WriteLine($"State: {_client.State}");

        var tunnelStatus = _client.TunnelStatus;
        Console.WriteLine($"Tunnel Connected: {tunnelStatus.IsConnected}");
        Console.WriteLine($"Discovery Active: {tunnelStatus.DiscoveryActive}");
        Console.WriteLine($"Runtime Active: {tunnelStatus.RuntimeActive}");

        // Gateway and uptime lines are printed only when the tunnel status has them, so a
        // disconnected tunnel shows just the three flags.
        if (tunnelStatus.GatewayEndpoint != null)
        {
            Console.WriteLine($"Gateway: {tunnelStatus.GatewayEndpoint}");
        }

        if (tunnelStatus.Uptime.HasValue)
        {
            // A TimeSpan custom format needs the colons escaped. hh is the hours component only,
            // so an uptime of 1 day 2:03:04 prints as 02:03:04.
            Console.WriteLine($"Uptime: {tunnelStatus.Uptime.Value:hh\\:mm\\:ss}");
        }

        var session = _client.CurrentSession;
        // The session block, with its permissions, appears only while a session exists.
        if (session != null)
        {
            Console.WriteLine();
            Console.WriteLine($"Session: {session.SessionId}");
            Console.WriteLine($"Station: {session.StationName}");
            Console.WriteLine($"TX Allowed: {session.Permissions.TxAllowed}");
            Console.WriteLine($"Max Power: {session.Permissions.MaxPowerWatts}W");
        }

        Console.WriteLine();
    }

    /// <summary>
    /// Print bridge statistics.
    /// </summary>
    public void PrintStats()
    {
        // All five counters printed below come from this one returned object.
        var stats = _client.GetStatistics();

        Console.WriteLine();
        Console.WriteLine("Bridge Statistics:");
        Console.WriteLine($"  Discovery Requests Forwarded: {stats.DiscoveryRequestsForwarded}");
        Console.WriteLine($"  Discovery Announcements Received: {stats.DiscoveryAnnouncementsReceived}");
        Console.WriteLine($"  Runtime Packets (Client->Gateway): {stats.RuntimePacketsClientToGateway}");
        Console.WriteLine($"  Runtime Packets (Gateway->Client): {stats.RuntimePacketsGatewayToClient}");
        Console.WriteLine($"  Total Dropped: {stats.TotalDropped}");
        Console.WriteLine();
    }

    /// <summary>
    /// Print station list.
    /// </summary>
    public void PrintStations(IReadOnlyList<Api.StationInfo> stations)
    {
        Console.WriteLine();

        // An empty list prints only the notice and returns before the table header is written.
        if (stations.Count == 0)
        {
            Console.WriteLine("No stations available.");
            Console.WriteLine();
            return;
        }

        Console.WriteLine("Available Stations:");
        Console.WriteLine(new string('-', 80));
        // Negative alignment pads each value on the right to 38, 20, 12 and 10 characters. Longer
        // values are not cut, so they push the later columns of that row to the right.
        Console.WriteLine($"{"ID",-38} {"Name",-20} {"Model",-12} {"Status",-10}");
        Console.WriteLine(new string('-', 80));

        foreach (var station in stations)
        {
            var status = station.Availability.DisplayText;
            Console.WriteLine($"{station.StationId,-38} {station.Name,-20} {station.RadioModel,-12} {status,-10}");
        }

        Console.WriteLine(new string('-', 80));
        Console.WriteLine();
        Console.WriteLine("Use 'connect <station-id>' to connect to a station.");
        Console.WriteLine();
    }

    private void OnStatusMessage(string message)
    {
        // HH gives the local time on a 24-hour clock, e.g. 14:05:09.
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        Console.WriteLine($"[{timestamp}] {message}");
    }

    private void OnStateChanged(SmartSdrClientState state)
    {
        // State changes are covered by status messages
    }
}
