/*
 * Drives the desktop client through its screens and services against an in-process control plane,
 * and tests three tunnel and streaming parts on their own. Each Avalonia test starts a fresh
 * ClientRun, signs in through the view-model commands, and waits on results with ClientRun.Until,
 * which pumps the UI thread between checks. The constructor wipes the saved-state folders first,
 * and the assembly turns off test parallelization, so no two tests share those folders at the same
 * time. The agent tests add a radio stub on free ports and a control plane whose gateway UDP port
 * comes from AgentPlane. Two private test doubles inject failures: a transport whose first receive
 * throws, and a TX channel whose every send throws.
 */
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.SmartSdrCompat.Client;
using ConnectivityPlane.Tunnel;
using ConnectivityPlane.Tunnel.Crypto;
using ConnectivityPlane.Tunnel.Multiplexing;
using ConnectivityPlane.Tunnel.Transport;
using DesktopClient.Api;
using DesktopClient.Orchestration;
using DesktopClient.Services;
using DesktopClient.Tunnel;
using DesktopClient.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Stubs.ControlPlane;
using Stubs.Radio;

namespace DesktopClient.Tests;

public sealed class DesktopClientTests
{
    /// <summary>
    /// Port 0 lets the OS pick a free port for each control plane, so tests reach the server only
    /// through its BaseUrl.
    /// </summary>
    private const string AnyLocalPort = "http://127.0.0.1:0";
    /// <summary>
    /// Passed to SetBalance in the station-list test, which relies on it being the id of the
    /// account that test signs in with.
    /// </summary>
    private static readonly Guid OperatorId = Guid.Parse("a084ca3e-4744-4fa0-bb24-144120506cb1");
    /// <summary>
    /// The station id passed to EnableAsync and StartSessionAsync together with the name "Hilltop
    /// Club Station". EndToEndTests uses the same value as StationId.
    /// </summary>
    private static readonly Guid HilltopId = Guid.Parse("ea8f6eda-d9cd-4ab0-b22e-05debd668191");

    /// <summary>
    /// xUnit builds a new instance for every test, so every test starts with empty config and data
    /// folders.
    /// </summary>
    public DesktopClientTests() => ClientRun.ForgetSavedState();

    /// <summary>A control plane that tells station agents to listen on a UDP port that is free now.</summary>
    private static ControlPlaneOptions AgentPlane()
    {
        // Binding port 0 on loopback asks the OS for a free UDP port. The probe is disposed when
        // the method returns, which frees the port again before the agent binds it.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return new() { Urls = AnyLocalPort, GatewayUdpPort = ((IPEndPoint)probe.Client.LocalEndPoint!).Port };
    }

    [AvaloniaFact]
    public async Task Window_opens_on_the_sign_in_screen_with_saved_credentials_filled_in()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(AnyLocalPort);
        // The first host only saves credentials and is disposed, as an earlier launch would be.
        // The next run must read them back from the shared data folder.
        using (var earlierRun = ClientRun.CreateHost(controlPlane.BaseUrl))
            earlierRun.Services.GetService<ICredentialStorage>()!.SaveCredentials("operator@example.test", "operator");

        await using var client = ClientRun.Start(controlPlane.BaseUrl);

        Assert.IsType<LoginViewModel>(client.Main.CurrentView);
        // The e-mail box is found by its watermark. That watermark must stay unique among the
        // window's text boxes, or Single throws.
        var email = client.Window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "you@example.com");
        Assert.Equal("operator@example.test", email.Text);
        // RememberMe is checked as well as the text, because the saved credentials should also
        // restore the checkbox.
        Assert.True(client.Main.Login.RememberMe);
    }

    [AvaloniaFact]
    public async Task Wrong_password_shows_the_failure_and_the_right_one_opens_the_station_list()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(AnyLocalPort);
        await using var client = ClientRun.Start(controlPlane.BaseUrl);
        var login = client.Main.Login;

        login.Email = "operator@example.test";
        login.Password = "wrong";
        // LoginCommand yields false both on a failed login and on a two-factor challenge. The
        // status text and ErrorMessage are what show this false is a failure.
        Assert.False(await login.LoginCommand.Execute());
        // The status text is set asynchronously, so Until keeps running UI jobs until the message
        // appears.
        await ClientRun.Until(() => client.Main.StatusText.Contains("Invalid e-mail or password"));
        Assert.Equal("Login failed. Check your credentials.", login.ErrorMessage);
        Assert.IsType<LoginViewModel>(client.Main.CurrentView);

        await client.SignInAsync(controlPlane, "operator@example.test", "operator");
        // After the wrong password, the same view model still completes a normal sign-in and lists
        // both stations.
        Assert.Equal(2, client.Main.StationBrowser.Stations.Count());
    }

    [AvaloniaFact]
    public async Task Two_factor_sign_in_sends_again_switches_method_goes_back_and_verifies()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(AnyLocalPort);
        var codes = new List<string>();
        // The handler can run on a server thread, so the list is locked on every add.
        controlPlane.CodeSent += (_, code) => { lock (codes) codes.Add(code); };
        await using var client = ClientRun.Start(controlPlane.BaseUrl);
        var login = client.Main.Login;
        login.Email = "owner@example.test";
        login.Password = "owner";

        // For this account, false with ShowTwoFactorEntry set means a second factor is needed, not
        // that the password failed.
        Assert.False(await login.LoginCommand.Execute());
        Assert.True(login.ShowTwoFactorEntry);
        await login.ResendTwoFactorCodeCommand.Execute();
        await login.SwitchTwoFactorMethodCommand.Execute("sms");
        Assert.Equal("Codes cannot be sent by sms", login.ErrorMessage);
        await login.SwitchTwoFactorMethodCommand.Execute("email");
        Assert.Null(login.ErrorMessage);
        // A count of 3 expects a code from the login, from the resend and from the switch back to
        // e-mail; the rejected switch to sms adds none.
        Assert.Equal(3, codes.Count);

        await login.CancelTwoFactorCommand.Execute();
        Assert.False(login.ShowTwoFactorEntry);
        // Logging in again after cancelling starts a new challenge, so codes[^1] read after this
        // line is that challenge's code.
        Assert.False(await login.LoginCommand.Execute());
        login.TwoFactorCode = codes[^1];
        Assert.True(await login.VerifyTwoFactorCommand.Execute());

        await ClientRun.Until(() => client.Main.CurrentView is StationBrowserViewModel);
        // A successful verification must leave a trusted-device token saved.
        Assert.NotNull(client.Service<ICredentialStorage>().LoadTrustedDeviceToken());
    }

    [AvaloniaFact]
    public async Task Station_list_shows_the_notice_sends_the_mode_choice_refreshes_and_logs_out()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(AnyLocalPort);
        // Covers a receive-only session on the paid station but not a transmitting one.
        controlPlane.SetBalance(OperatorId, 1.00m);
        await using var client = ClientRun.Start(controlPlane.BaseUrl);
        await client.SignInAsync(controlPlane, "operator@example.test", "operator");
        var browser = client.Main.StationBrowser;

        // The banner is matched by the view model's WarningMessage. IsEffectivelyVisible then
        // checks that it is really on screen, not just bound.
        var banner = client.Window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == browser.WarningMessage);
        Assert.Contains("local stand-in", banner.Text);
        Assert.True(banner.IsEffectivelyVisible);

        var coastal = browser.Stations.Single(s => s.Name == "Coastal Contest Station");
        // The first connect uses the default mode, which the balance set above does not cover.
        await browser.ConnectCommand.Execute(coastal);
        await ClientRun.Until(() => client.Main.StatusText.Contains("balance does not cover"));

        // The radio button is set through the view, so the assertion below checks that the binding
        // updates WantsTransmit.
        client.Window.GetVisualDescendants().OfType<RadioButton>().Single(r => (string?)r.Content == "RX Only").IsChecked = true;
        Assert.False(browser.WantsTransmit);
        await browser.ConnectCommand.Execute(browser.Stations.Single(s => s.Name == "Coastal Contest Station"));
        // Receive-only passes the balance check and fails later, on the station being offline.
        await ClientRun.Until(() => client.Main.StatusText.Contains("The station is offline"));

        controlPlane.SetBalance(OperatorId, 0m);
        // With a zero balance the list still refreshes without error; the balance only gated
        // connecting.
        await browser.RefreshCommand.Execute();
        Assert.Equal(2, browser.Stations.Count());
        Assert.Null(browser.ErrorMessage);

        await browser.LogoutCommand.Execute();
        await ClientRun.Until(() => client.Main.CurrentView is LoginViewModel);
        // Logging out must drop the API client's authentication as well as return to the sign-in
        // screen.
        Assert.False(client.Service<ControlPlaneApiClient>().IsAuthenticated);
    }

    [AvaloniaFact]
    public async Task Station_list_still_refreshes_once_the_access_token_has_expired()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(
            new ControlPlaneOptions { Urls = AnyLocalPort, AccessTokenSeconds = 1 });
        await using var client = ClientRun.Start(controlPlane.BaseUrl);
        await client.SignInAsync(controlPlane, "operator@example.test", "operator");

        // Waits past the one-second token lifetime, so the refresh below succeeds only if the
        // client gets past the expired token.
        await Task.Delay(TimeSpan.FromSeconds(1.2));
        await client.Main.StationBrowser.RefreshCommand.Execute();

        Assert.Null(client.Main.StationBrowser.ErrorMessage);
        Assert.Equal(2, client.Main.StationBrowser.Stations.Count());
    }

    [AvaloniaFact]
    public async Task Station_agent_page_enables_the_agent_for_the_radio_on_the_lan_and_disables_it()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(AgentPlane());
        // Port 0 for both the TCP and VITA ports lets the OS choose, so the stub clashes with no
        // running radio.
        await using var radio = RadioStub.Start(new RadioStubOptions { TcpPort = 0, VitaPort = 0 });
        await using var client = ClientRun.Start(controlPlane.BaseUrl);
        await client.SignInAsync(controlPlane, "owner@example.test", "owner");

        await client.Main.StationBrowser.OpenStationAgentCommand.Execute();
        await ClientRun.Until(() => client.Main.CurrentView is StationAgentViewModel);
        var agent = client.Main.StationAgent;
        // LoadCommand reads the radios found so far, so discovery must have seen the stub before
        // it runs.
        await ClientRun.Until(() => client.Service<IStationAgentManager>().GetLocalRadios().Count > 0);
        await agent.LoadCommand.Execute();
        Assert.Equal("Hilltop Club Station", Assert.Single(agent.MyStations).Name);
        Assert.StartsWith("Found FLEX-6600 (1234-5678-9012-3456)", agent.LocalRadioSummary);

        // Enabling must store an agent key and bring the engine online for the owner's only
        // station.
        await agent.EnableCommand.Execute();
        await ClientRun.Until(() => agent.StatusText == "Online — serving Hilltop Club Station");
        Assert.True(agent.AgentEnabled);
        Assert.False(string.IsNullOrEmpty(client.Service<ICredentialStorage>().LoadStationAgentKey()));

        await agent.DisableCommand.Execute();
        await ClientRun.Until(() => agent.StatusText == "Disabled");
        // Disabling deletes the stored agent key, not just stops the engine.
        Assert.Null(client.Service<ICredentialStorage>().LoadStationAgentKey());

        await agent.BackCommand.Execute();
        await ClientRun.Until(() => client.Main.CurrentView is StationBrowserViewModel);
    }

    [AvaloniaFact]
    public async Task Next_launch_restarts_the_enabled_agent_and_stops_the_session_left_open()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(AgentPlane());
        await using var radio = RadioStub.Start(new RadioStubOptions { TcpPort = 0, VitaPort = 0 });
        // Disposing this run at the end of the block stands for the program quitting with the
        // agent enabled and a session still open.
        await using (var earlier = ClientRun.Start(controlPlane.BaseUrl))
        {
            await earlier.SignInAsync(controlPlane, "owner@example.test", "owner");
            var manager = earlier.Service<IStationAgentManager>();
            await ClientRun.Until(() => manager.GetLocalRadios().Count > 0);
            await manager.EnableAsync(HilltopId, "Hilltop Club Station", manager.GetLocalRadios()[0]);
            await ClientRun.Until(() => manager.EngineState == StationAgent.Core.AgentEngineState.Online);
            // The run ends while connected, leaving its session open on the server.
            var started = await earlier.Service<ControlPlaneApiClient>().StartSessionAsync(HilltopId);
            Assert.True(started.Success, started.ErrorMessage);
        }

        await using var client = ClientRun.Start(controlPlane.BaseUrl);
        var agent = client.Main.StationAgent;
        // The agent comes back from the saved state before anyone signs in, which is why this wait
        // comes before SignInAsync.
        await ClientRun.Until(() => agent.StatusText == "Online — serving Hilltop Club Station");

        await client.SignInAsync(controlPlane, "owner@example.test", "owner");
        var browser = client.Main.StationBrowser;
        var hilltop = browser.Stations.Single(s => s.Name == "Hilltop Club Station");
        // The session left by the earlier run must show as active, with the connect button
        // offering to rejoin.
        Assert.True(hilltop.HasActiveSession);
        Assert.Equal("Rejoin", hilltop.ConnectButtonText);

        // Stopping it must clear the flag in the refreshed list.
        await browser.StopSessionCommand.Execute(hilltop);
        Assert.False(browser.Stations.Single(s => s.Name == "Hilltop Club Station").HasActiveSession);
    }

    [AvaloniaFact]
    public async Task A_connect_that_fails_once_the_tunnel_is_up_stops_the_session_on_the_server()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(AgentPlane());
        await using var radio = RadioStub.Start(new RadioStubOptions { TcpPort = 0, VitaPort = 0 });
        await using var client = ClientRun.Start(controlPlane.BaseUrl);
        await client.SignInAsync(controlPlane, "owner@example.test", "owner");
        var manager = client.Service<IStationAgentManager>();
        await ClientRun.Until(() => manager.GetLocalRadios().Count > 0);
        await manager.EnableAsync(HilltopId, "Hilltop Club Station", manager.GetLocalRadios()[0]);
        // The agent must be online so that the connect below gets as far as building the tunnel.
        await ClientRun.Until(() => manager.EngineState == StationAgent.Core.AgentEngineState.Online);

        // The connect is cancelled as soon as the tunnel is up, before the first channel opens.
        var smartSdr = client.Service<SmartSdrClient>();
        using var cancel = new CancellationTokenSource();
        // Cancelling from the status event aborts the connect at the step named in that message.
        smartSdr.StatusMessage += message => { if (message == "Starting discovery bridge...") cancel.Cancel(); };
        Assert.False(await smartSdr.ConnectToStationAsync(HilltopId, "Hilltop Club Station", cancellationToken: cancel.Token));

        Assert.Equal(SmartSdrClientState.Failed, smartSdr.State);
        // No active session may remain, so the client must have stopped on the server the session
        // it started.
        Assert.Empty(await smartSdr.GetMyActiveSessionsAsync());
    }

    [Fact]
    public async Task Tunnel_keeps_receiving_after_a_receive_error_on_its_socket()
    {
        var gatewayKey = NoiseKeyPair.Generate();
        var gatewayTransport = new UdpTransport();
        gatewayTransport.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // The validator accepts any ticket, so the one-byte ticket passed to ConnectAsync is
        // enough.
        await using var listener = new TunnelGatewayListener(gatewayTransport, gatewayKey, new RealNoiseHandshakeFactory(),
            _ => TicketValidationResult.Valid(Guid.NewGuid()));
        var gatewaySession = new TaskCompletionSource<TunnelSession>();
        // The gateway side of the session arrives through this event once the handshake completes;
        // its multiplexer is built from it below.
        listener.SessionEstablished += session => { gatewaySession.SetResult(session); return ValueTask.CompletedTask; };
        _ = listener.AcceptAsync();
        await using var tunnel = new TunnelOrchestrator(new RealNoiseHandshakeFactory());
        // Connects over loopback to the listener's bound port, checked against the gateway's
        // public key.
        Assert.True((await tunnel.ConnectAsync(gatewayTransport.LocalEndPoint.ToString()!, gatewayKey.PublicKey, [1])).Success);
        await using var gatewayMux = new TunnelMultiplexer(await gatewaySession.Task);
        gatewayMux.Start();

        // The next receive after the one already waiting reports an error, as a UDP socket does
        // for a port-unreachable reset.
        var field = typeof(TunnelOrchestrator).GetField("_transport", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        // Replaces the orchestrator's private transport through reflection. The wrapper throws on
        // its first ReceiveAsync call only, after the receive already waiting on the inner
        // transport.
        field.SetValue(tunnel, new OneReceiveErrorTransport((ITunnelTransport)field.GetValue(tunnel)!));
        var channel = await tunnel.Multiplexer!.OpenChannelAsync(ChannelType.FlexMeterUdp, ChannelId.FlexMeter);
        var gatewayChannel = await gatewayMux.AcceptChannelAsync(ChannelType.FlexMeterUdp);

        // Data sent after the injected error must still reach the client channel within the
        // five-second timeout.
        await gatewayChannel.WriteAsync("meters"u8.ToArray());
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await using var reader = channel.ReadAllAsync(timeout.Token).GetAsyncEnumerator();
        Assert.True(await reader.MoveNextAsync());
        Assert.Equal("meters"u8.ToArray(), reader.Current.ToArray());
    }

    [Fact]
    public async Task Tx_listener_stopped_after_a_forwarding_error_ends_stopped()
    {
        int port;
        // The probe only reserves a free port number and releases it before the listener binds it.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var sessionId = Guid.NewGuid();
        // Fixed ports with a single allowed port and one per session make the listener bind
        // exactly the probed port.
        var config = new FlexTxConfig { UseDynamicPorts = false, AllowedPorts = [port], PortsPerSession = 1 };
        var channel = new FailingTxChannel();
        var bridge = new ClientTxBridge(sessionId, sessionId, channel, config) { ControlTxEnabled = true };
        // With control TX enabled and authorization granted, packets received by the listener are
        // forwarded to the channel, whose send then throws.
        await bridge.GrantAuthorizationAsync(new TxAuthorization { SessionId = sessionId });
        var listener = new ClientTxAudioListener(sessionId, bridge, config) { LocalNetworkAddress = IPAddress.Loopback };
        listener.Start();

        using var program = new UdpClient(AddressFamily.InterNetwork);
        // Any 64-byte datagram to the listener's port triggers a forward and so the failure.
        await program.SendAsync(new byte[64], new IPEndPoint(IPAddress.Loopback, port));
        await channel.Failed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Stopping after the forwarding error must leave the state Stopped.
        await listener.StopAsync();

        Assert.Equal(ClientTxAudioListenerState.Stopped, listener.State);
    }

    [Fact]
    public async Task Discovery_broadcaster_started_again_after_a_stop_runs_again()
    {
        await using var broadcaster = new LocalDiscoveryBroadcaster
        {
            RadioInfo = new LocalRadioInfo { SerialNumber = "1234-5678-9012-3456", Model = "FLEX-6600" },
            LocalNetworkAddress = IPAddress.Loopback,
        };
        broadcaster.Start();
        // Stops before its first packet is due.
        await broadcaster.StopAsync();

        // Stopped again at once, before its first packet is due.
        broadcaster.Start();
        // A second Start after a stop must leave the broadcaster running again.
        Assert.True(broadcaster.IsRunning);
    }

    private sealed class OneReceiveErrorTransport(ITunnelTransport inner) : ITunnelTransport
    {
        /// <summary>
        /// Counts calls on the wrapper only. Interlocked keeps the count exact if receives run on
        /// different threads.
        /// </summary>
        private int _receives;
        public EndPoint LocalEndPoint => inner.LocalEndPoint;
        public void Bind(EndPoint localEndPoint) => inner.Bind(localEndPoint);
        public ValueTask SendAsync(ReadOnlyMemory<byte> data, EndPoint remoteEndPoint, CancellationToken cancellationToken = default)
            => inner.SendAsync(data, remoteEndPoint, cancellationToken);
        /// <summary>
        /// Only call 1 throws ConnectionReset; every later call is passed to the wrapped transport
        /// unchanged.
        /// </summary>
        public ValueTask<TransportReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => Interlocked.Increment(ref _receives) == 1
                ? throw new SocketException((int)SocketError.ConnectionReset)
                : inner.ReceiveAsync(buffer, cancellationToken);
        public ValueTask DisposeAsync() => inner.DisposeAsync();
    }

    private sealed class FailingTxChannel : ITxChannel
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from resuming on the sending
        /// thread inside SendAsync.
        /// </summary>
        public TaskCompletionSource Failed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool IsConnected => true;
        public ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default)
        {
            // The failure is signalled before the throw, so the test knows the forward was
            // attempted.
            Failed.TrySetResult();
            throw new IOException("The tunnel channel is closed");
        }
        public ValueTask<UdpDatagramEnvelope> ReceiveAsync(CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }
}
