/*
 * Tests the station agent end to end through AgentHarness. Checks cover registering its Noise key
 * and endpoints and re-registering after a control-plane restart, and the key file's permissions
 * from its creation. Tunnels are accepted or refused depending on their ticket, and discovery, TCP
 * and VITA-49 channels are bridged to the radio. Further tests cover block-TX, punch and stop
 * commands reaching a session, and UPnP port mapping via RouterStub. Helpers open the TCP
 * passthrough, read whole radio lines and build a panadapter packet.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.SmartSdrCompat.Client;
using ConnectivityPlane.SmartSdrCompat.Gateway;
using ConnectivityPlane.Tunnel.Multiplexing;
using Router;
using StationAgent.Core;
using static StationAgent.Tests.AgentHarness;

namespace StationAgent.Tests;

/// <summary>The station agent against the control-plane stand-in.</summary>
public sealed class StationAgentEngineTests
{
    [Fact]
    public async Task Start_RegistersItsKeyAndEndpoints_AndRegistersAgainAfterReconnect()
    {
        await using var agent = await StartAsync();

        // The session shows the engine's key and a candidate on GatewayPort, which the engine
        // registered before any operator connects.
        var session = await agent.StartSessionAsync();
        Assert.Equal(agent.Engine.NoisePublicKeyBase64, session.GetProperty("gatewayPublicKeyBase64").GetString());
        Assert.Contains(session.GetProperty("iceCandidates").EnumerateArray(), c => c.GetProperty("port").GetInt32() == agent.GatewayPort);
        // Loading from the same DataDir must yield the engine's key, so the key on disk is the one
        // in use.
        Assert.Equal(agent.Engine.NoisePublicKeyBase64, Convert.ToBase64String(NoiseKeyStore.LoadOrCreate(agent.DataDir).PublicKey));

        await agent.RestartServerAsync();
        // Status leaves Offline only once the agent has registered again with the fresh server.
        await Until(async () => await agent.StationStatusAsync() != "Offline");
        await Until(() => agent.Engine.State == AgentEngineState.Online);
    }

    [Fact]
    public async Task NoiseKey_IsReadableByItsOwnerOnly_FromTheMomentItIsCreated()
    {
        var dir = Directory.CreateTempSubdirectory("agent-key-").FullName;
        var file = new FileInfo(Path.Combine(dir, NoiseKeyStore.FileName));
        // Read and written with Volatile because the watcher runs on another thread.
        var creating = true;
        var seen = UnixFileMode.None;
        // The watcher ORs in every mode it ever sees on the file. A wider mode that existed only
        // briefly, between creation and a later permission change, still shows up.
        var watch = Task.Run(() =>
        {
            while (Volatile.Read(ref creating))
            {
                file.Refresh();
                if (file.Exists) seen |= file.UnixFileMode;
            }
        });
        // A hundred create/delete cycles give the watcher many chances to catch the file early.
        for (var i = 0; i < 100; i++)
        {
            NoiseKeyStore.LoadOrCreate(dir);
            File.Delete(file.FullName);
        }
        Volatile.Write(ref creating, false);
        await watch;
        Directory.Delete(dir);

        // Masking leaves any bit other than user read and write. A single sighting with GroupRead
        // would leave GroupRead and fail.
        Assert.Equal(UnixFileMode.None, seen & ~(UnixFileMode.UserRead | UnixFileMode.UserWrite));
    }

    [Fact]
    public async Task Tunnel_WithTheControlPlanesTicket_IsAccepted_AndItsChannelsAreBridged()
    {
        await using var agent = await StartAsync();
        await using var radio = RadioApi.Start(agent.RadioAddress);
        var session = await agent.StartSessionAsync();
        await using var tunnel = await OperatorTunnel.ConnectAsync(agent.GatewayPort, session);
        Assert.True(tunnel.Result.Success);
        // The engine counts the session once the tunnel is accepted.
        await Until(() => agent.Engine.ActiveSessionCount == 1);

        var discovery = new TunnelEnvelopeChannelAdapter(await tunnel.OpenAsync(ChannelType.FlexDiscoveryUdp));
        var announcement = await Within(discovery.ReceiveAsync());
        // The first announcement on the discovery channel must carry the serial of the radio the
        // engine serves.
        Assert.Contains($"serial={RadioSerial}", Encoding.ASCII.GetString(announcement!.Payload));

        var tcp = await ConnectToRadioAsync(tunnel);
        // The first line back through the passthrough is RadioApi's greeting.
        Assert.Equal("V1.4.0.0", await ReadLineAsync(tcp, "V"));

        var fft = new TunnelEnvelopeChannelAdapter(await tunnel.OpenAsync(ChannelType.FlexFFTUdp));
        // The other VITA-49 channels are opened as well but never read.
        foreach (var type in new[] { ChannelType.FlexAudioRxUdp, ChannelType.FlexWaterfallUdp, ChannelType.FlexMeterUdp })
            await tunnel.OpenAsync(type);
        // Bound on the radio's address, so the datagrams come from where the radio would send
        // them.
        using var radioUdp = new UdpClient(new IPEndPoint(agent.RadioAddress, 0));
        var received = fft.ReceiveAsync().AsTask();
        // UDP gives no delivery guarantee and the bridge may not be ready yet, so the packet is
        // resent on each attempt. Each attempt waits 50 ms for the FFT channel.
        await Until(async () =>
        {
            await radioUdp.SendAsync(PanadapterPacket(), new IPEndPoint(IPAddress.Loopback, agent.VitaPort));
            return await Task.WhenAny(received, Task.Delay(50)) == received;
        });
        // The payload arrives byte for byte as sent.
        Assert.Equal(PanadapterPacket(), (await received)!.Payload);
    }

    [Fact]
    public async Task Tunnel_WhoseTicketNamesAnotherRadio_ReachesNoRadio()
    {
        // The station record names another serial, so its tickets name a radio the engine does not
        // serve. The TCP connect is then answered with Disconnected.
        await using var agent = await StartAsync(stationRadioSerial: "9999-8888-7777-6666");
        await using var radio = RadioApi.Start(agent.RadioAddress);
        var session = await agent.StartSessionAsync();
        await using var tunnel = await OperatorTunnel.ConnectAsync(agent.GatewayPort, session);

        var tcp = new TunnelTcpChannelAdapter(await tunnel.OpenAsync(ChannelType.FlexTcpPassthrough), Guid.Empty);
        await tcp.SendConnectAsync(RadioConnection, 4992);
        Assert.Equal(TcpTunnelMessageType.Disconnected, (await Within(tcp.ReceiveAsync()))!.Type);
    }

    [Theory]
    [InlineData(true, ReasonCodes.Handshake.TicketExpired)]
    [InlineData(false, ReasonCodes.Handshake.TicketInvalidSignature)]
    public async Task Tunnel_WithExpiredOrAlteredTicket_IsRefusedWithItsReason(bool expired, int reason)
    {
        await using var agent = await StartAsync();
        var session = await agent.StartSessionAsync();
        // The ticket is JSON. Expired moves ExpiresAt into the past; altered raises MaxPowerWatts,
        // so its signature no longer matches.
        var ticket = JsonSerializer.Deserialize<ConnectTicket>(Convert.FromBase64String(session.GetProperty("ticketBase64").GetString()!))!;
        ticket = expired
            ? ticket with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) }
            : ticket with { Permissions = ticket.Permissions with { MaxPowerWatts = 1500 } };

        await using var tunnel = await OperatorTunnel.ConnectAsync(agent.GatewayPort, session, JsonSerializer.SerializeToUtf8Bytes(ticket));

        Assert.False(tunnel.Result.Success);
        Assert.Equal(reason, tunnel.Result.ReasonCode);
        // A refused tunnel leaves no session counted by the engine.
        Assert.Equal(0, agent.Engine.ActiveSessionCount);
    }

    [Fact]
    public async Task HubCommands_BlockTx_PunchToClient_AndTerminateSession_ReachTheSession()
    {
        await using var agent = await StartAsync();
        await using var radio = RadioApi.Start(agent.RadioAddress);
        var session = await agent.StartSessionAsync();
        var sessionId = session.GetProperty("sessionId").GetGuid();
        await using var tunnel = await OperatorTunnel.ConnectAsync(agent.GatewayPort, session);
        var tcp = await ConnectToRadioAsync(tunnel);
        await ReadLineAsync(tcp, "V");

        (await agent.Http.PostAsJsonAsync($"/api/sessions/{sessionId}/block-tx", new { reason = "test" })).EnsureSuccessStatusCode();
        // Block-TX makes the agent send the radio a command ending in "xmit 0" before anything
        // else.
        Assert.EndsWith("|xmit 0", await Within(radio.Commands.Reader.ReadAsync()));
        // Two commands go in one write. The agent answers "xmit 1" itself and forwards "info".
        await tcp.SendDataAsync(RadioConnection, "C7|xmit 1\nC8|info\n"u8.ToArray());
        // The [..12] cut covers "R7|", the eight hex digits of the reason code and "|".
        Assert.Equal($"R7|{ReasonCodes.FlexTx.NotAuthorized:X8}|", (await ReadLineAsync(tcp, "R7|"))[..12]);
        // The next command the radio sees is C8, so C7 never reached it.
        Assert.Equal("C8|info", await Within(radio.Commands.Reader.ReadAsync()));

        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        (await agent.Http.PostAsJsonAsync("/api/sessions/punch",
            new { stationId = StationId, clientEndpoint = client.Client.LocalEndPoint!.ToString() })).EnsureSuccessStatusCode();
        // The punch datagram must come from the gateway port, so the client's NAT would admit
        // tunnel traffic from there.
        var punch = await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(NatProbeProtocol.TryReadType(punch.Buffer, out var type) && type == NatProbeProtocol.MessageType.Punch);
        Assert.Equal(agent.GatewayPort, punch.RemoteEndPoint.Port);

        (await agent.Http.PostAsJsonAsync("/api/sessions/stop", new { sessionId })).EnsureSuccessStatusCode();
        // Stopping ends the engine's session and the operator's tunnel session alike.
        await Until(() => agent.Engine.ActiveSessionCount == 0 && !tunnel.Result.Session!.IsActive);
    }

    [Fact]
    public async Task PublicEndpoints_AreAdvertised_AndStopReleasesSessionsMappingAndHub()
    {
        await using var router = await RouterStub.StartAsync();
        // Pointing the UPnP search at RouterStub's SSDP port lets the agent find it and request a
        // mapping.
        await using var agent = await StartAsync($"127.0.0.1:{router.SsdpPort}");

        var session = await agent.StartSessionAsync(s =>
        {
            var candidates = s.GetProperty("iceCandidates").EnumerateArray()
                .Select(c => (c.GetProperty("type").GetString(), c.GetProperty("address").GetString(), c.GetProperty("port").GetInt32()))
                .ToList();
            return candidates.Contains(("srflx", "127.0.0.1", agent.GatewayPort))
                && candidates.Contains(("host", router.ExternalAddress.ToString(), agent.GatewayPort));
        });
        Assert.True(router.Mappings.ContainsKey(("UDP", agent.GatewayPort)));

        await using var tunnel = await OperatorTunnel.ConnectAsync(agent.GatewayPort, session);
        var channel = await tunnel.OpenAsync(ChannelType.FlexRuntimeUdp);
        await Until(() => agent.Engine.ActiveSessionCount == 1);

        // StopAsync must remove the mapping, close the open channel and tunnel, and leave the
        // station Offline.
        await agent.Engine.StopAsync();

        Assert.Empty(router.Mappings);
        await Until(() => channel.State == ChannelState.Closed && !tunnel.Result.Session!.IsActive);
        await Until(async () => await agent.StationStatusAsync() == "Offline");
    }

    /// <summary>
    /// One connection ID shared by every TCP passthrough call.
    /// </summary>
    private static readonly Guid RadioConnection = Guid.NewGuid();

    private static async Task<TunnelTcpChannelAdapter> ConnectToRadioAsync(OperatorTunnel tunnel)
    {
        var tcp = new TunnelTcpChannelAdapter(await tunnel.OpenAsync(ChannelType.FlexTcpPassthrough), Guid.Empty);
        await tcp.SendConnectAsync(RadioConnection, 4992);
        // Connect must be answered with Connected within 10 s, or the test fails.
        Assert.Equal(TcpTunnelMessageType.Connected, (await Within(tcp.ReceiveAsync()))!.Type);
        return tcp;
    }

    /// <summary>The next whole line from the radio that starts with <paramref name="prefix"/>.</summary>
    private static async Task<string> ReadLineAsync(TunnelTcpChannelAdapter tcp, string prefix)
    {
        for (var text = ""; ; text += Encoding.ASCII.GetString((await Within(tcp.ReceiveAsync()))!.Data.Span))
        {
            if (text.Split('\n')[..^1].FirstOrDefault(line => line.StartsWith(prefix)) is { } found)
                return found;
        }
    }

    /// <summary>A VITA-49 panadapter packet (class 0x8003).</summary>
    private static byte[] PanadapterPacket()
    {
        // Only the header words are set; the remaining bytes stay zero. The test builds the same
        // bytes again to compare what arrives.
        var packet = new byte[28];
        packet[0] = 0x38;
        packet[3] = 7;
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), 0x00001C2D);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(12), 0x534C8003);
        return packet;
    }
}
