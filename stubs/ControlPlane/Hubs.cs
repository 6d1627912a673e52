// Stand-in for the control-plane server's two SignalR hubs: the operators' chat (/ws/chat) and the
// station agents' hub (/ws/agent), where an agent fetches its gateway config, registers its Noise key
// and endpoints, sends heartbeats and TX state, and receives BlockTx, TerminateSession and PunchToClient.
using System.Collections.Immutable;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Rendezvous.Domain;
using Microsoft.AspNetCore.SignalR;

namespace Stubs.ControlPlane;

/// <summary>Chat among signed-in users; the connection was admitted with a bearer token.</summary>
public sealed class ChatHub(ControlPlaneState state) : Hub
{
    public override async Task OnConnectedAsync()
    {
        var user = state.Authenticate(Context.GetHttpContext()!)!;
        state.ChatUsers[Context.ConnectionId] = user;
        await Clients.Caller.SendAsync("OnlineUsers", state.ChatUsers.Values.DistinctBy(u => u.Id).Select(ToChatUser).ToList());
        await Clients.Others.SendAsync("UserJoined", ToChatUser(user));
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (state.ChatUsers.TryRemove(Context.ConnectionId, out var user))
            await Clients.Others.SendAsync("UserLeft", ToChatUser(user));
    }

    public async Task SendMessage(string message)
    {
        if (!state.ChatUsers.TryGetValue(Context.ConnectionId, out var user) || string.IsNullOrWhiteSpace(message))
            return;

        await Clients.All.SendAsync("ChatMessage", new
        {
            id = Guid.NewGuid().ToString(),
            userId = user.Id.ToString(),
            callsign = CallsignOf(user),
            message,
            timestamp = DateTimeOffset.UtcNow.ToString("O"),
            isPrivate = false,
            targetUserId = (string?)null,
            targetCallsign = (string?)null,
        });
    }

    private static object ToChatUser(UserRecord user) => new { userId = user.Id.ToString(), callsign = CallsignOf(user) };

    private static string CallsignOf(UserRecord user) => user.Callsign ?? user.DisplayName ?? user.Email;
}

/// <summary>The station agents' hub; the connection was admitted with the station's agent key.</summary>
public sealed class AgentHub(ControlPlaneState state) : Hub
{
    /// <summary>Read from the query on connect and kept with the connection, since the request may be gone by the time it closes.</summary>
    private Guid StationId => (Guid)(Context.Items[nameof(StationId)] ??=
        Guid.Parse(Context.GetHttpContext()!.Request.Query[AgentHubPaths.StationIdQueryParam]!));

    public override Task OnConnectedAsync()
    {
        state.Agents[StationId] = new AgentLink { ConnectionId = Context.ConnectionId };
        return Task.CompletedTask;
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (state.Agents.TryGetValue(StationId, out var link) && link.ConnectionId == Context.ConnectionId)
        {
            state.Agents.TryRemove(StationId, out _);
            var gateway = await state.Rendezvous.GetGatewayForStationAsync(StationId);
            gateway?.MarkOffline();
        }
    }

    public AgentGatewayConfig GetGatewayConfig() => new()
    {
        TicketSigningPublicKeyBase64 = state.Rendezvous.Crypto.PublicKeyBase64,
        UdpListenPort = state.Options.GatewayUdpPort,
        ReflectorEndpoint = state.Reflector?.LocalEndPoint.ToString(),
    };

    /// <summary>
    /// Registers the agent as the station's gateway. The hub connection, admitted with the agent key,
    /// is the proof of possession, so the registration is signed with a key made for this connection.
    /// </summary>
    public async Task Register(AgentRegistrationMessage message)
    {
        var link = state.Agents[StationId];
        var proof = new CryptoService();
        var timestamp = DateTimeOffset.UtcNow;
        var result = await state.Rendezvous.RegisterGatewayAsync(new GatewayRegistrationRequest
        {
            StationId = StationId,
            PublicKey = proof.PublicKeyBase64,
            Signature = proof.Sign(GatewaySignatureVerifier.CreateRegistrationMessage(StationId, timestamp)),
            Timestamp = timestamp,
            Capabilities = GatewayCapabilities.Standard,
            Version = message.AgentVersion,
            DisplayName = state.FindStation(StationId)?.Name ?? "",
        });
        if (!result.Success)
            throw new HubException(result.Message);

        link.NoisePublicKeyBase64 = message.NoisePublicKeyBase64;
        link.GatewayId = result.GatewayId;
        await ReportCandidatesAsync(link, message.Candidates, activeSessions: 0);
    }

    public async Task Heartbeat(AgentHeartbeatMessage message)
    {
        if (state.Agents.TryGetValue(StationId, out var link) && link.GatewayId is not null)
            await ReportCandidatesAsync(link, message.Candidates, message.ActiveSessions);
    }

    public void ReportTxState(AgentTxStateMessage message)
    {
        if (state.Sessions.TryGetValue(message.SessionId, out var session) && session.StationId == StationId)
            ControlPlaneState.ApplyTxState(session, message);
    }

    private async Task ReportCandidatesAsync(AgentLink link, ImmutableArray<AgentEndpoint> endpoints, int activeSessions)
    {
        var gateway = (await state.Rendezvous.GetGatewayAsync(link.GatewayId!.Value))!;
        await state.Rendezvous.ProcessHeartbeatAsync(new GatewayHeartbeat
        {
            GatewayId = gateway.Id,
            Candidates = [.. endpoints.Select(e => ToCandidate(e, link.NoisePublicKeyBase64))],
            ActiveConnections = activeSessions,
            MaxConnections = gateway.MaxConnections,
            Timestamp = DateTimeOffset.UtcNow,
        });
    }

    /// <summary>An endpoint the reflector has seen is the agent's reflexive address; the rest are its host addresses.</summary>
    private IceCandidate ToCandidate(AgentEndpoint endpoint, string? noiseKey)
    {
        var reflexive = state.Reflector?.HasSeen(endpoint.Address, endpoint.Port) == true;
        return new IceCandidate
        {
            Type = reflexive ? IceCandidateType.ServerReflexive : IceCandidateType.Host,
            Transport = Enum.TryParse<IceTransport>(endpoint.Transport, ignoreCase: true, out var transport) ? transport : IceTransport.Udp,
            Address = endpoint.Address,
            Port = endpoint.Port,
            Priority = reflexive ? 100 : 126,
            GatewayPublicKeyBase64 = noiseKey,
        };
    }
}
