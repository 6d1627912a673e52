/*
 * Runs one full session across network namespaces and returns early, passing, when it lacks root,
 * ip or xvfb-run. It starts the radio process, then has an owner host enable the agent, which
 * saves the agent's state to the shared XDG folders. It then disposes that host and launches the
 * owner's program in the station namespace with those same folders. The operator's host, in this
 * process, waits for the station to come online, connects, and plays the radio-control program
 * over loopback sockets. Start wraps commands in ip netns exec and collects their output, and
 * Eventually polls with that output as its timeout message. The finally kills every process
 * started and takes the namespaces down.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using DesktopClient.Api;
using DesktopClient.Orchestration;
using DesktopClient.Services;
using Microsoft.Extensions.DependencyInjection;
using StationAgent.Core.Gateway;
using Stubs.ControlPlane;
using Xunit.Abstractions;

namespace DesktopClient.Tests;

/// <summary>
/// A whole remote session on one machine: the radio stand-in and the station owner's program (with
/// its agent) each in a network namespace of stubs/netns.sh, the control plane on the namespaces'
/// bridge, and the operator's side in this process acting as the radio-control program.
/// </summary>
public sealed class EndToEndTests(ITestOutputHelper output)
{
    /// <summary>
    /// Same station id as HilltopId in DesktopClientTests.
    /// </summary>
    private static readonly Guid StationId = Guid.Parse("ea8f6eda-d9cd-4ab0-b22e-05debd668191");
    /// <summary>
    /// Given to the radio process, used in the LanRadio the agent is enabled for, and expected in
    /// the discovery announcement.
    /// </summary>
    private const string RadioSerial = "1234-5678-9012-3456";

    [Fact]
    public async Task Operator_works_the_remote_radio_through_the_station_agent()
    {
        // The skip returns without an assertion, so xUnit reports the test as passed.
        if (Environment.UserName != "root" || !File.Exists("/usr/sbin/ip") || !File.Exists("/usr/bin/xvfb-run"))
        {
            output.WriteLine("End-to-end session not run: it needs root, ip (iproute2) and xvfb-run to make its network namespaces.");
            return;
        }

        var root = RepositoryRoot();
        var dir = AppContext.BaseDirectory;
        // netns.sh up runs before the try and must exit 0, so the teardown in finally only runs
        // after setup succeeded.
        await RunAsync("bash", Path.Combine(root, "stubs", "netns.sh"), "up");
        var processes = new List<NamespaceProcess>();
        try
        {
            await using var controlPlane = await ControlPlaneServer.StartAsync(new ControlPlaneOptions
            {
                Urls = "http://10.77.0.1:0",
                BindAddress = IPAddress.Parse("10.77.0.1"),
            });
            // The radio runs in its own namespace and announces its discovery at the station
            // namespace's side.
            var radio = Start(processes, "rs-radio", "dotnet", Path.Combine(dir, "Radio.dll"),
                "--bind", "10.77.1.2", "--discovery", "10.77.1.1:4992", "--serial", RadioSerial);

            // The owner enables the agent for the radio on the station's LAN, as on the Station Agent page.
            ClientRun.ForgetSavedState();
            // Read inside the using block and kept after it, so the owner can block TX and stop
            // the session later.
            string ownerToken;
            var ownerHost = ClientRun.CreateHost(controlPlane.BaseUrl);
            // The owner's services are disposed at the end of this block, so the station process
            // that follows is the only running agent.
            await using (ownerHost.Services as IAsyncDisposable)
            {
                var owner = ownerHost.Services.GetRequiredService<SmartSdrClient>();
                await SignInAsync(owner, controlPlane, "owner@example.test", "owner");
                ownerToken = ownerHost.Services.GetRequiredService<ControlPlaneApiClient>().AccessToken!;
                // Saves the agent's state into the XDG folders, which the station process is then
                // started with.
                await ownerHost.Services.GetRequiredService<IStationAgentManager>().EnableAsync(StationId, "Hilltop Club Station",
                    new LanRadio { SerialNumber = RadioSerial, Model = "FLEX-6600", IpAddress = "10.77.1.2" });
            }

            // Next launch of the owner's program, on the station: the agent starts again by itself.
            var station = Start(processes, "rs-station", "env",
                $"XDG_CONFIG_HOME={Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")}",
                $"XDG_DATA_HOME={Environment.GetEnvironmentVariable("XDG_DATA_HOME")}",
                "xvfb-run", "-a", "dotnet", Path.Combine(dir, "DesktopClient.dll"),
                $"--Api:BaseUrl={controlPlane.BaseUrl}", "--Upnp:Enabled=false");

            // Operator side, in this process; its TCP, UDP and discovery sockets are all on
            // loopback.
            var operatorHost = ClientRun.CreateHost(controlPlane.BaseUrl);
            await using var operatorServices = (IAsyncDisposable)operatorHost.Services;
            var client = operatorHost.Services.GetRequiredService<SmartSdrClient>();
            await SignInAsync(client, controlPlane, "operator@example.test", "operator");
            // Online here means the station process's agent has reached the control plane. On
            // timeout, the station's output becomes the error message.
            await Eventually(async () => (await client.GetStationsAsync()).Single(s => s.StationId == StationId.ToString()).IsOnline, station);
            // The operator ticks "Local SmartSDR": the radio-control program runs on this machine.
            operatorHost.Services.GetRequiredService<IAppSettingsService>().LocalSmartSdrMode = true;

            // The discovery port is bound before connecting, so the first announcement is not
            // missed.
            using var discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, 4992));
            // On failure, the station process's output is shown as the assertion message.
            Assert.True(await client.ConnectToStationAsync(StationId, "Hilltop Club Station", "FLEX-6600", requestTx: true),
                string.Join('\n', station.Lines()));

            // The radio-control program hears the remote radio announced at this machine's bridge.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                var announcement = Encoding.ASCII.GetString((await discovery.ReceiveAsync(cts.Token)).Buffer);
                Assert.Contains($"serial={RadioSerial}", announcement);
                Assert.Contains("ip=127.0.0.1 port=4992", announcement);
            }

            // The radio-control program on the operator's computer: TCP API on 4992, streams on its own port.
            using var streams = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var streamPort = ((IPEndPoint)streams.Client.LocalEndPoint!).Port;
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, 4992);
            var reader = new StreamReader(tcp.GetStream(), Encoding.ASCII);
            var writer = new StreamWriter(tcp.GetStream(), Encoding.ASCII) { NewLine = "\n", AutoFlush = true };
            // The API first sends a line starting with V before it takes commands.
            Assert.StartsWith("V", await ReadLineAsync(reader));
            await writer.WriteLineAsync($"C1|client udpport {streamPort}");
            await writer.WriteLineAsync("C2|sub meter all");
            // ReadUntilAsync skips other lines until the reply to command 2, which must report 0.
            Assert.Equal("R2|0|", await ReadUntilAsync(reader, l => l.StartsWith("R2|")));

            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                while (true)
                {
                    var packet = await streams.ReceiveAsync(cts.Token);
                    // Datagrams are skipped until one longer than 16 bytes carries these two bytes
                    // at offsets 14 and 15; the token ends the wait after ten seconds.
                    if (packet.Buffer.Length > 16 && packet.Buffer[14] == 0x80 && packet.Buffer[15] == 0x02)
                        break;
                }
            }

            // The dashboard's statistics count what crossed the tunnel.
            var statistics = client.GetStatistics();
            // All three counters must show traffic: meter packets, the one open TCP connection and
            // discovery announcements.
            Assert.True(statistics.MeterPacketsReceived > 0 && statistics.TcpConnectionsActive == 1 && statistics.DiscoveryAnnouncementsReceived > 0);

            // TX audio reaches the radio while TX is granted, and no longer once the owner blocks it.
            using var tx = new UdpClient(AddressFamily.InterNetwork);
            var txPacket = new byte[64];
            txPacket[0] = 0x18;
            // Sent to the local port the client listens on for TX audio; the radio logs a line for
            // TX packets it receives.
            await tx.SendAsync(txPacket, new IPEndPoint(IPAddress.Loopback, 4991));
            await Eventually(() => Task.FromResult(radio.Lines().Any(l => l.EndsWith(" TX packets received"))), radio);
            // The count taken before blocking is the baseline for the check after the block.
            var txBefore = radio.Lines().Count(l => l.EndsWith(" TX packets received"));

            using var http = new HttpClient();
            // The block is sent with the owner's token, as the station owner would send it.
            http.DefaultRequestHeaders.Authorization = new("Bearer", ownerToken);
            var sessionId = client.CurrentSession!.SessionId;
            (await http.PostAsJsonAsync($"{controlPlane.BaseUrl}/api/sessions/{sessionId}/block-tx", new { reason = "test" })).EnsureSuccessStatusCode();
            // The radio logging xmit 0 shows the block reached it.
            await Eventually(() => Task.FromResult(radio.Lines().Contains("radio: xmit 0")), radio);
            for (var i = 0; i < 5; i++)
                await tx.SendAsync(txPacket, new IPEndPoint(IPAddress.Loopback, 4991));
            await Task.Delay(1000);
            // After five more sends and one second, the count must be unchanged, since blocked TX
            // audio no longer reaches the radio.
            Assert.Equal(txBefore, radio.Lines().Count(l => l.EndsWith(" TX packets received")));

            // Disconnect ends the session at the control plane.
            await client.DisconnectAsync();
            // Disconnect must also end the session at the control plane, leaving none active.
            Assert.Empty(await client.GetMyActiveSessionsAsync());

            // A tunnel that the station closes (the owner ends the session) leaves the client failed, not connected.
            Assert.True(await client.ConnectToStationAsync(StationId, "Hilltop Club Station", "FLEX-6600", requestTx: false));
            (await http.PostAsync($"{controlPlane.BaseUrl}/api/sessions/{client.CurrentSession!.SessionId}/force-stop", null)).EnsureSuccessStatusCode();
            // The force-stop closes the tunnel from the station, and the client must end up Failed
            // with no session.
            await Eventually(() => Task.FromResult(client.State == SmartSdrClientState.Failed && client.CurrentSession is null), station);
        }
        finally
        {
            foreach (var process in processes)
            {
                // Kill throws InvalidOperationException for a process that has already exited;
                // that is ignored so every process is still handled and its output logged.
                try { process.Process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                output.WriteLine(string.Join('\n', process.Lines()));
            }
            await RunAsync("bash", Path.Combine(RepositoryRoot(), "stubs", "netns.sh"), "down");
        }
    }

    /// <summary>
    /// The code is taken from the event raised while LoginAsync runs, so it must be sent before
    /// LoginAsync returns.
    /// </summary>
    private static async Task SignInAsync(SmartSdrClient client, ControlPlaneServer controlPlane, string email, string password)
    {
        string? code = null;
        void OnCode(string to, string sent) => code = sent;
        controlPlane.CodeSent += OnCode;
        try
        {
            var login = await client.LoginAsync(email, password);
            if (login.RequiresTwoFactor)
                login = await client.Verify2faAsync(login.TwoFactorSessionToken!, code!);
            Assert.True(login.Success, login.ErrorMessage);
        }
        finally
        {
            controlPlane.CodeSent -= OnCode;
        }
    }

    /// <summary>
    /// Runs the command through ip netns exec in the named namespace. Standard output and error
    /// both go to the NamespaceProcess, and the process is added to the list that the finally
    /// kills.
    /// </summary>
    private static NamespaceProcess Start(List<NamespaceProcess> processes, string netns, params string[] command)
    {
        var info = new ProcessStartInfo("ip") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "netns", "exec", netns }.Concat(command))
            info.ArgumentList.Add(arg);
        var started = new NamespaceProcess(Process.Start(info)!);
        started.Process.OutputDataReceived += (_, e) => started.Add(e.Data);
        started.Process.ErrorDataReceived += (_, e) => started.Add(e.Data);
        started.Process.BeginOutputReadLine();
        started.Process.BeginErrorReadLine();
        processes.Add(started);
        return started;
    }

    /// <summary>
    /// Checks the condition, then waits 200 ms between checks. After 30 seconds it throws with the
    /// given process's output as the message.
    /// </summary>
    private static async Task Eventually(Func<Task<bool>> condition, NamespaceProcess process)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException(string.Join('\n', process.Lines()));
            await Task.Delay(200);
        }
    }

    private static async Task<string> ReadLineAsync(StreamReader reader)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Each line gets its own ten-second limit, and an end of stream throws instead of
        // returning null.
        return await reader.ReadLineAsync(cts.Token) ?? throw new EndOfStreamException();
    }

    /// <summary>
    /// Has no overall limit: it ends on a match, a ten-second gap between lines, or the end of the
    /// stream.
    /// </summary>
    private static async Task<string> ReadUntilAsync(StreamReader reader, Func<string, bool> match)
    {
        while (true)
        {
            var line = await ReadLineAsync(reader);
            if (match(line))
                return line;
        }
    }

    private static async Task RunAsync(string file, params string[] args)
    {
        // Used for netns.sh; any exit code other than 0 fails the test.
        var process = Process.Start(file, args);
        await process.WaitForExitAsync();
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>
    /// CallerFilePath is the path of this source file at build time, and two folders up from it is
    /// taken as the repository root.
    /// </summary>
    private static string RepositoryRoot([System.Runtime.CompilerServices.CallerFilePath] string source = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", ".."));
}

/// <summary>A process started in a namespace, with the lines it printed.</summary>
internal sealed class NamespaceProcess(Process process)
{
    /// <summary>
    /// Output and error lines arrive on other threads, so every access is locked.
    /// </summary>
    private readonly List<string> _lines = [];

    public Process Process { get; } = process;

    public void Add(string? line)
    {
        if (line is not null)
            lock (_lines) _lines.Add(line);
    }

    public IReadOnlyList<string> Lines()
    {
        // Returns a copy, so callers can search it while new lines keep arriving.
        lock (_lines) return [.. _lines];
    }
}
