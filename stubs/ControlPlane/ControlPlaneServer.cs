// Stand-in for the control-plane server: the HTTP API the desktop client and the station agent call
// (sign-in, stations, sessions with tickets from the rendezvous domain, account, billing, licence,
// the update feed), its two hubs, the NAT reflector and the per-session TCP relays.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using ConnectivityPlane.Contracts;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR;

namespace Stubs.ControlPlane;

/// <summary>Settings of the control-plane stand-in.</summary>
public sealed record ControlPlaneOptions
{
    public string Urls { get; init; } = "http://127.0.0.1:5080";
    public string DataFile { get; init; } = Path.Combine(AppContext.BaseDirectory, "sample-data.json");

    /// <summary>Address the NAT reflector and the TCP relays bind to.</summary>
    public IPAddress BindAddress { get; init; } = IPAddress.Loopback;

    /// <summary>UDP port of the NAT reflector; 0 lets the system pick one.</summary>
    public int ReflectorPort { get; init; }

    /// <summary>UDP port the gateway config tells each agent to listen on.</summary>
    public int GatewayUdpPort { get; init; } = 51820;

    public long AccessTokenSeconds { get; init; } = 3600;
}

/// <summary>A running control-plane stand-in.</summary>
public sealed class ControlPlaneServer : IAsyncDisposable
{
    private static readonly JsonSerializerOptions ManifestJson = new() { WriteIndented = true };

    private readonly WebApplication _app;
    private readonly ControlPlaneState _state;

    private ControlPlaneServer(WebApplication app, ControlPlaneState state)
    {
        _app = app;
        _state = state;
        BaseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    /// <summary>The address the HTTP API and the hubs are bound to, e.g. http://127.0.0.1:5080.</summary>
    public string BaseUrl { get; }

    public IPEndPoint ReflectorEndpoint => _state.Reflector!.LocalEndPoint;

    /// <summary>Raised with the user's e-mail and the code whenever a sign-in code is sent.</summary>
    public event Action<string, string>? CodeSent
    {
        add => _state.CodeSent += value;
        remove => _state.CodeSent -= value;
    }

    /// <summary>Sets a user's balance. Reachable only in-process: no route or setting leads here.</summary>
    public void SetBalance(Guid userId, decimal balance) => _state.Balances[userId] = balance;

    public static Task<ControlPlaneServer> StartAsync(string urls) => StartAsync(new ControlPlaneOptions { Urls = urls });

    public static async Task<ControlPlaneServer> StartAsync(ControlPlaneOptions options)
    {
        var state = new ControlPlaneState(ControlPlaneData.Load(options.DataFile), options);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(options.Urls);
        builder.Services.AddSingleton(state);
        builder.Services.AddSignalR();
        var app = builder.Build();

        state.Reflector = new NatReflector(new IPEndPoint(options.BindAddress, options.ReflectorPort));
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if ((path.StartsWithSegments("/ws/chat") && state.Authenticate(context) is null)
                || (path.StartsWithSegments(AgentHubPaths.Hub) && !state.IsAgentKey(context)))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next(context);
        });
        MapApi(app, state, app.Services.GetRequiredService<IHubContext<AgentHub>>());
        app.MapHub<ChatHub>("/ws/chat");
        app.MapHub<AgentHub>(AgentHubPaths.Hub);

        await app.StartAsync();
        return new ControlPlaneServer(app, state);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        foreach (var session in _state.Sessions.Values)
            if (session.Relay is not null)
                await session.Relay.DisposeAsync();
        _state.Reflector?.Dispose();
        await _app.DisposeAsync();
    }

    private static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    private static UserRecord UserOf(HttpContext context) => (UserRecord)context.Items[nameof(UserRecord)]!;

    private static void MapApi(WebApplication app, ControlPlaneState state, IHubContext<AgentHub> agents)
    {
        // Sign-in.
        app.MapPost("/api/auth/login", (LoginRequest body) =>
        {
            var user = state.Data.Users.FirstOrDefault(u =>
                string.Equals(u.Email, body.Email, StringComparison.OrdinalIgnoreCase) && u.Password == body.Password);
            if (user is null)
                return Error(401, "Invalid e-mail or password");
            var trusted = body.TrustedDeviceToken is not null
                && state.TrustedDevices.TryGetValue(body.TrustedDeviceToken, out var device)
                && device.UserId == user.Id && device.Fingerprint == body.DeviceFingerprint;
            return Results.Ok(user.TwoFactor && !trusted
                ? state.SendCode(ControlPlaneState.NewToken(), user)
                : state.IssueTokens(user));
        });
        app.MapPost("/api/auth/verify-2fa", (VerifyRequest body) =>
        {
            if (!state.TwoFactorSessions.TryGetValue(body.SessionToken, out var pending) || pending.Code != body.Code.Trim())
                return Error(401, "The code is not valid");
            state.TwoFactorSessions.TryRemove(body.SessionToken, out _);
            string? trustedDeviceToken = null;
            if (body.TrustDevice && body.DeviceFingerprint is not null)
            {
                trustedDeviceToken = ControlPlaneState.NewToken();
                state.TrustedDevices[trustedDeviceToken] = (pending.UserId, body.DeviceFingerprint);
            }
            return Results.Ok(state.IssueTokens(state.FindUser(pending.UserId)!, trustedDeviceToken));
        });
        app.MapPost("/api/auth/2fa/send", (SendCodeRequest body) =>
        {
            if (!state.TwoFactorSessions.TryGetValue(body.SessionToken, out var pending))
                return Results.Json(new { message = "The sign-in session has ended", sessionEnded = true }, statusCode: 401);
            var user = state.FindUser(pending.UserId)!;
            return body.Method == "email"
                ? Results.Ok(state.SendCode(body.SessionToken, user))
                : Results.Json(new { message = $"Codes cannot be sent by {body.Method}", challenge = ControlPlaneState.Challenge(body.SessionToken, user) }, statusCode: 400);
        });
        app.MapPost("/api/auth/refresh", (RefreshRequest body) =>
            state.RefreshTokens.TryRemove(body.RefreshToken, out var userId) && state.FindUser(userId) is { } user
                ? Results.Ok(state.IssueTokens(user))
                : Error(401, "The refresh token is not valid"));
        app.MapGet("/api/public/notice", () => Results.Ok(new { notice = state.Data.Notice }));

        // Update feed: the manifest is signed with this stand-in's own key.
        app.MapGet("/api/desktop/update/{platform}", (string platform) =>
        {
            if (state.Data.Update is not { } update || platform is not ("windows-x64" or "macos-arm64" or "linux-x64"))
                return Results.NotFound();
            var manifest = JsonSerializer.SerializeToUtf8Bytes(new
            {
                format = 1,
                product = update.Product,
                version = update.Version,
                platform,
                file = update.File,
                sha256 = update.Sha256,
                size = update.Size,
                published = state.StartedAt,
            }, ManifestJson);
            var signature = state.UpdateKey.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return Results.Ok(new { manifest = Convert.ToBase64String(manifest), signature = Convert.ToBase64String(signature) });
        });

        app.MapGet("/satellite", (string token) =>
            state.SatelliteNonces.TryRemove(token, out var sessionId)
                ? Results.Text($"Satellite access granted for session {sessionId}.")
                : Error(403, "The satellite token is not valid"));

        // Everything below needs a bearer token.
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
        {
            if (state.Authenticate(context.HttpContext) is not { } user)
                return Results.Unauthorized();
            context.HttpContext.Items[nameof(UserRecord)] = user;
            return await next(context);
        });

        // Stations.
        api.MapGet("/stations", () => state.Data.Stations.Select(station =>
        {
            var online = state.Agents.TryGetValue(station.Id, out var link) && link.GatewayId is not null;
            var sessions = state.Sessions.Values.Where(s => s.StationId == station.Id).ToList();
            var txBusy = sessions.Any(s => s.TxAllowed);
            var (status, color) = !online ? ("Offline", "#9E9E9E") : txBusy ? ("In Use", "#FF9800") : ("Available", "#4CAF50");
            return new
            {
                stationId = station.Id.ToString(),
                station.Name,
                ownerCallsign = state.FindOwner(station)?.Callsign ?? "",
                station.Location,
                station.GridSquare,
                radioModel = station.PrimaryRadio?.Model ?? "",
                station.BandShorthand,
                availability = new { status, displayText = status, displayColor = color, occupiedSlots = sessions.Count, isTxSlotOccupied = txBusy },
                station.Pricing,
                station.HasAmplifier,
                station.HasRotator,
                station.HasDigitalModes,
                station.HasTransverter,
                station.HasSatellite,
                station.IsRxOnly,
            };
        }));
        api.MapGet("/stations/mine", (HttpContext context) =>
        {
            var user = UserOf(context);
            return state.Data.Stations.Where(s => state.FindOwner(s) == user).Select(station => new
            {
                id = station.Id,
                station.Name,
                station.Description,
                ownerCallsign = user.Callsign ?? "",
                isEnabled = true,
                status = state.Agents.ContainsKey(station.Id) ? "Online" : "Offline",
                radioCount = station.Radios.Count,
                station.Radios,
            });
        });
        api.MapPost("/stations/{id:guid}/agent/key", (Guid id, HttpContext context) =>
        {
            if (state.FindStation(id) is not { } station)
                return Error(404, "Station not found");
            if (state.FindOwner(station) != UserOf(context))
                return Error(403, "Only the station's owner can provision its agent");
            var key = ControlPlaneState.NewToken();
            state.AgentKeys[id] = key;
            return Results.Ok(new { agentKey = key });
        });

        // Sessions.
        api.MapGet("/sessions/mine", (HttpContext context) =>
        {
            var now = DateTimeOffset.UtcNow;
            return state.Sessions.Values.Where(s => s.UserId == UserOf(context).Id).Select(s => new
            {
                sessionId = s.Id,
                stationId = s.StationId,
                state = "Active",
                startedAt = s.StartedAt,
                rxSeconds = (int)(now - s.StartedAt).TotalSeconds,
                txSeconds = (int)(s.TxTime + (s.TxSince is { } since ? now - since : TimeSpan.Zero)).TotalSeconds,
            });
        });
        api.MapPost("/sessions/start", async (StartRequest body, HttpContext context) =>
        {
            var user = UserOf(context);
            if (state.FindStation(body.StationId) is not { } station)
                return Error(404, "Station not found");
            if (state.Data.Notice?.BlocksNewSessions == true)
                return Error(503, "New sessions cannot be started right now");

            var txAllowed = body.RequestTx && !station.IsRxOnly;
            var pricing = station.Pricing;
            var minimum = (txAllowed ? pricing.TxRatePerMinute : pricing.RxRatePerMinute) * Math.Max(1, pricing.MinimumChargeMinutes);
            var balance = state.BalanceOf(user.Id);
            if (!pricing.IsFree && (balance <= 0 || balance < minimum))
                return Error(402, "Your balance does not cover a session on this station");

            var existing = state.Sessions.Values.FirstOrDefault(s => s.UserId == user.Id && s.StationId == station.Id);
            if (txAllowed && state.Sessions.Values.Any(s => s.StationId == station.Id && s.TxAllowed && s != existing))
                return Error(409, "Another operator holds this station's transmitter");
            if (!state.Agents.TryGetValue(station.Id, out var link) || link.NoisePublicKeyBase64 is null)
                return Error(503, "The station is offline");

            var sessionId = existing?.Id ?? Guid.NewGuid();
            var permissions = new ConnectionPermissions { TxAllowed = txAllowed, MaxPowerWatts = txAllowed ? station.MaxPowerWatts : 0 };
            var ticket = await state.Rendezvous.RequestTicketAsync(new ConnectTicketRequest
            {
                UserId = user.Id,
                StationId = station.Id,
                LeaseId = sessionId,
                RadioSerial = station.PrimaryRadio?.SerialNumber,
                RequestedPermissions = permissions,
            });
            var candidates = ticket.GatewayCandidates?.Candidates ?? [];
            if (!ticket.Success || candidates.IsDefaultOrEmpty)
                return Error(503, ticket.Success ? "The station agent has no endpoint" : ticket.Message);

            var session = existing ?? new SessionRecord { Id = sessionId, UserId = user.Id, StationId = station.Id, StartedAt = DateTimeOffset.UtcNow };
            session.TxAllowed = txAllowed;
            session.SessionMode = txAllowed ? "TxRx" : "RxOnly";
            var relayTarget = candidates.FirstOrDefault(c => c.Type == IceCandidateType.ServerReflexive) ?? candidates[0];
            session.Relay ??= new TcpRelay(state.Options.BindAddress, new IPEndPoint(IPAddress.Parse(relayTarget.Address), relayTarget.Port));
            state.Sessions[sessionId] = session;

            var first = candidates.OrderByDescending(c => c.Priority).First();
            var relay = session.Relay.LocalEndPoint;
            return Results.Ok(new
            {
                sessionId,
                gatewayEndpoint = $"{first.Address}:{first.Port}",
                ticketBase64 = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(ticket.Ticket)),
                gatewayPublicKeyBase64 = link.NoisePublicKeyBase64,
                permissions = new { txAllowed, maxPowerWatts = permissions.MaxPowerWatts },
                iceCandidates = candidates
                    .Select(c => new
                    {
                        type = c.Type == IceCandidateType.ServerReflexive ? "srflx" : "host",
                        transport = c.Transport.ToString(),
                        address = c.Address,
                        port = c.Port,
                        priority = c.Priority,
                        gatewayPublicKeyBase64 = c.GatewayPublicKeyBase64,
                    })
                    .Append(new
                    {
                        type = "relay",
                        transport = nameof(IceTransport.Tcp),
                        address = relay.Address.ToString(),
                        port = (ushort)relay.Port,
                        priority = 50,
                        gatewayPublicKeyBase64 = (string?)null,
                    }),
                hasSatellite = station.HasSatellite,
                sessionMode = session.SessionMode,
            });
        });
        api.MapPost("/sessions/stop", (StopRequest body, HttpContext context) =>
            state.Sessions.TryGetValue(body.SessionId, out var session) && session.UserId == UserOf(context).Id
                ? EndSessionAsync(session, "Session stopped by the operator")
                : Task.FromResult(Error(404, "Session not found")));
        api.MapPost("/sessions/{id:guid}/force-stop", (Guid id, HttpContext context) =>
            state.Sessions.TryGetValue(id, out var session) && MayControl(session, UserOf(context), ownerOnly: false)
                ? EndSessionAsync(session, "Session force-stopped")
                : Task.FromResult(Error(404, "Session not found")));
        api.MapPost("/sessions/{id:guid}/block-tx", async (Guid id, ReasonRequest? body, HttpContext context) =>
        {
            if (!state.Sessions.TryGetValue(id, out var session) || !MayControl(session, UserOf(context), ownerOnly: true))
                return Error(404, "Session not found");
            if (!state.Agents.TryGetValue(session.StationId, out var link))
                return Error(503, "The station is offline");
            await agents.Clients.Client(link.ConnectionId).SendAsync(AgentHubMethods.BlockTx, id, body?.Reason ?? "TX blocked by the station owner");
            return Results.Ok();
        });
        api.MapPost("/sessions/punch", async (NatPunchRequest body, HttpContext context) =>
        {
            var session = state.Sessions.Values.FirstOrDefault(s => s.UserId == UserOf(context).Id && s.StationId == body.StationId);
            if (session is null)
                return Error(404, "Session not found");
            if (!state.Agents.TryGetValue(session.StationId, out var link))
                return Error(503, "The station is offline");
            await agents.Clients.Client(link.ConnectionId).SendAsync(
                AgentHubMethods.PunchToClient, new AgentPunchRequest { SessionId = session.Id, ClientEndpoint = body.ClientEndpoint });
            return Results.Ok();
        });
        api.MapPost("/sessions/{id:guid}/satellite-token", (Guid id, HttpContext context) =>
        {
            if (!state.Sessions.TryGetValue(id, out var session) || session.UserId != UserOf(context).Id)
                return Error(404, "Session not found");
            if (state.FindStation(session.StationId)?.HasSatellite != true)
                return Error(409, "This station has no satellite equipment");
            var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            state.SatelliteNonces[nonce] = id;
            return Results.Ok(new { nonce, url = $"/satellite?token={nonce}" });
        });

        // Account, billing, licence.
        api.MapGet("/users/me/profile", (HttpContext context) =>
        {
            var user = UserOf(context);
            return new
            {
                userId = user.Id,
                user.Email,
                balance = state.BalanceOf(user.Id),
                user.DisplayName,
                user.Callsign,
                user.BillingName,
                user.BillingAddressLine1,
                user.BillingAddressLine2,
                user.BillingCity,
                user.BillingState,
                user.BillingPostalCode,
                user.BillingCountry,
                user.CreatedAt,
            };
        });
        api.MapPut("/users/me/profile", (ProfileRequest body, HttpContext context) =>
        {
            UserOf(context).DisplayName = body.DisplayName;
            return Results.Ok();
        });
        api.MapPut("/users/me/billing-address", (BillingAddressRequest body, HttpContext context) =>
        {
            var user = UserOf(context);
            user.BillingName = body.BillingName;
            user.BillingAddressLine1 = body.AddressLine1;
            user.BillingAddressLine2 = body.AddressLine2;
            user.BillingCity = body.City;
            user.BillingState = body.State;
            user.BillingPostalCode = body.PostalCode;
            user.BillingCountry = body.Country;
            return Results.Ok();
        });
        api.MapGet("/users/me/balance", (HttpContext context) => new { balance = state.BalanceOf(UserOf(context).Id) });
        api.MapGet("/billing/transactions", () => Array.Empty<object>());
        api.MapGet("/license/status", () => new { hasLicense = false });
        api.MapPost("/license/verify-callsign", (CallsignRequest body) =>
            Error(422, $"The callsign {body.Callsign} could not be verified"));

        bool MayControl(SessionRecord session, UserRecord user, bool ownerOnly)
            => (!ownerOnly && session.UserId == user.Id)
               || (state.FindStation(session.StationId) is { } station && state.FindOwner(station) == user);

        async Task<IResult> EndSessionAsync(SessionRecord session, string reason)
        {
            state.Sessions.TryRemove(session.Id, out _);
            if (session.Relay is not null)
                await session.Relay.DisposeAsync();
            if (state.Agents.TryGetValue(session.StationId, out var link))
                await agents.Clients.Client(link.ConnectionId).SendAsync(AgentHubMethods.TerminateSession, session.Id, reason);
            return Results.Ok();
        }
    }

    private sealed record LoginRequest(string Email, string Password, string? DeviceFingerprint, string? TrustedDeviceToken);
    private sealed record VerifyRequest(string SessionToken, string Code, bool TrustDevice, string? DeviceFingerprint);
    private sealed record SendCodeRequest(string SessionToken, string Method);
    private sealed record RefreshRequest(string RefreshToken);
    private sealed record StartRequest(Guid StationId, bool RequestTx = true);
    private sealed record StopRequest(Guid SessionId);
    private sealed record ReasonRequest(string? Reason);
    private sealed record ProfileRequest(string? DisplayName);
    private sealed record BillingAddressRequest(
        string? BillingName, string? AddressLine1, string? AddressLine2, string? City, string? State, string? PostalCode, string? Country);
    private sealed record CallsignRequest(string Callsign);
}
