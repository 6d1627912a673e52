using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DesktopClient.ViewModels;
using Router;
using Stubs.ControlPlane;

namespace DesktopClient.Tests;

public sealed class DashboardAndLogPanelTests
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which the server then reports as BaseUrl.
    /// </summary>
    private const string AnyLocalPort = "http://127.0.0.1:0";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test begins without saved state.
    /// </summary>
    public DashboardAndLogPanelTests() => ClientRun.ForgetSavedState();

    /// <summary>
    /// Single throws on zero or several matches, so a duplicated label fails the test.
    /// </summary>
    private static T Find<T>(ClientRun client, Func<T, bool> match) where T : Visual
        => client.Window.GetVisualDescendants().OfType<T>().Single(match);

    /// <summary>
    /// A whole tunnel needs the radio's fixed ports on this machine, so the dashboard is shown
    /// here as the window shows it once the session is up, on the signed-in client.
    /// </summary>
    [AvaloniaFact]
    public async Task Dashboard_shows_the_router_mappings_on_its_own_refresh_and_disconnect_returns_to_the_stations()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(AnyLocalPort);
        await using var router = await RouterStub.StartAsync();
        await using var client = ClientRun.Start(controlPlane.BaseUrl,
            "--Upnp:Enabled=true", $"--Upnp:SearchEndpoint=127.0.0.1:{router.SsdpPort}");
        await client.SignInAsync(controlPlane, "operator@example.test", "operator");
        var dashboard = client.Main.Dashboard;

        client.Main.CurrentView = dashboard;
        // Nothing here asks for a refresh; the wait passes only once the dashboard refreshes on
        // its own.
        await ClientRun.Until(() => dashboard.UpnpMappedPorts == 3);
        Assert.Equal(3, router.Mappings.Count);
        Assert.True(Find<TextBlock>(client, t => t.Text == "UPnP: 3 port(s) mapped").IsEffectivelyVisible);
        Assert.True(Find<TextBlock>(client, t => t.Text == $"Public address {router.ExternalAddress}").IsEffectivelyVisible);

        Find<Button>(client, b => b.Content as string == "Disconnect").Command!.Execute(null);
        await ClientRun.Until(() => client.Main.CurrentView is StationBrowserViewModel);
        Assert.Equal("Disconnected", client.Main.StatusText);
    }

    /// <summary>
    /// Copy All reaches the clipboard through the desktop lifetime's main window, which the
    /// headless platform does not have; the copy is seen in a run on a display.
    /// </summary>
    [AvaloniaFact]
    public async Task Debug_log_panel_opens_from_the_status_bar_clears_and_closes()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(AnyLocalPort);
        // Set before the client starts and reset in finally, since the flag is static and shared
        // with later tests.
        Program.IsDebugMode = true;
        try
        {
            await using var client = ClientRun.Start(controlPlane.BaseUrl);
            await client.SignInAsync(controlPlane, "operator@example.test", "operator");
            // The panel is found by its items source, which stays the same whether it is shown or
            // hidden.
            var logs = Find<ListBox>(client, l => ReferenceEquals(l.ItemsSource, client.Main.LogEntries));
            var toggle = Find<Button>(client, b => b.Command == client.Main.ToggleLogsCommand);
            Assert.True(toggle.IsEffectivelyVisible);
            Assert.False(logs.IsEffectivelyVisible);

            toggle.Command!.Execute(null);
            await ClientRun.Until(() => logs.IsEffectivelyVisible
                && logs.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Authenticated"));

            Find<Button>(client, b => b.Content as string == "Clear").Command!.Execute(null);
            await ClientRun.Until(() => client.Main.LogEntries!.All(e => e.Message != "Authenticated"));
            toggle.Command.Execute(null);
            await ClientRun.Until(() => !logs.IsEffectivelyVisible);
        }
        finally
        {
            Program.IsDebugMode = false;
        }
    }
}
