// Stand-in for the control-plane server's store: the users, stations (with their radios) and the
// public notice come from a JSON data file read at start; sign-in tokens, agent links, sessions and
// balances live in memory. Billing answers unpaid: every balance starts at 0 and only
// ControlPlaneServer.SetBalance, an in-process call, changes one.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Rendezvous.Domain;

namespace Stubs.ControlPlane;

/// <summary>The data file: users, stations, the public notice and the release the update feed announces.</summary>
public sealed record ControlPlaneData
{
    public List<UserRecord> Users { get; init; } = [];
    public List<StationRecord> Stations { get; init; } = [];
    public NoticeRecord? Notice { get; init; }
    public UpdateRecord? Update { get; init; }

    public static ControlPlaneData Load(string path)
        => JsonSerializer.Deserialize<ControlPlaneData>(File.ReadAllText(path), JsonSerializerOptions.Web)
           ?? new ControlPlaneData();
}

/// <summary>An account. <see cref="TwoFactor"/> asks for an e-mail code at sign-in.</summary>
public sealed class UserRecord
{
    public Guid Id { get; init; }
    public string Email { get; init; } = "";
    public string Password { get; init; } = "";
    public string? Callsign { get; init; }
    public string? DisplayName { get; set; }
    public bool TwoFactor { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public string? BillingName { get; set; }
    public string? BillingAddressLine1 { get; set; }
    public string? BillingAddressLine2 { get; set; }
    public string? BillingCity { get; set; }
    public string? BillingState { get; set; }
    public string? BillingPostalCode { get; set; }
    public string? BillingCountry { get; set; }
}

/// <summary>A station, owned by the user whose e-mail is <see cref="Owner"/>.</summary>
public sealed record StationRecord
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public string Owner { get; init; } = "";
    public string? Description { get; init; }
    public string Location { get; init; } = "";
    public string GridSquare { get; init; } = "";
    public string BandShorthand { get; init; } = "";
    public bool HasAmplifier { get; init; }
    public bool HasRotator { get; init; }
    public bool HasDigitalModes { get; init; }
    public bool HasTransverter { get; init; }
    public bool HasSatellite { get; init; }
    public bool IsRxOnly { get; init; }
    public int MaxPowerWatts { get; init; } = 100;
    public PricingRecord Pricing { get; init; } = new();
    public List<RadioRecord> Radios { get; init; } = [];

    /// <summary>Optional agent key accepted before the owner provisions one.</summary>
    public string? AgentKey { get; init; }

    public RadioRecord? PrimaryRadio => Radios.FirstOrDefault(r => r.IsPrimary) ?? Radios.FirstOrDefault();
}

public sealed record PricingRecord
{
    public decimal RxRatePerMinute { get; init; }
    public decimal TxRatePerMinute { get; init; }
    public decimal RxOnlyRatePerMinute { get; init; }
    public decimal QroTxRatePerMinute { get; init; }
    public decimal PricePerHour { get; init; }
    public string Currency { get; init; } = "EUR";
    public int MinimumChargeMinutes { get; init; }
    public bool IsFree { get; init; }
}

public sealed record RadioRecord(string SerialNumber, string Model, string? FriendlyName, bool IsPrimary);

public sealed record NoticeRecord(
    string? Severity, string? TextEn, DateTimeOffset? StartsAt, DateTimeOffset? EndsAt,
    bool BlocksNewSessions, bool WillBlockNewSessions);

/// <summary>The release the update feed announces.</summary>
public sealed record UpdateRecord(string Product, string Version, string File, string Sha256, long Size);

/// <summary>A station agent connected on the agent hub.</summary>
public sealed class AgentLink
{
    public required string ConnectionId { get; init; }
    public string? NoisePublicKeyBase64 { get; set; }
    public Guid? GatewayId { get; set; }
}

/// <summary>A session between a user and a station; its ID is the lease the ticket carries.</summary>
public sealed class SessionRecord
{
    public required Guid Id { get; init; }
    public required Guid UserId { get; init; }
    public required Guid StationId { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public bool TxAllowed { get; set; }
    public string? SessionMode { get; set; }
    public long LastTxSequence { get; set; }
    public DateTimeOffset? TxSince { get; set; }
    public TimeSpan TxTime { get; set; }
    public TcpRelay? Relay { get; set; }
}

/// <summary>Everything the endpoints and hubs share.</summary>
public sealed class ControlPlaneState
{
    public ControlPlaneState(ControlPlaneData data, ControlPlaneOptions options)
    {
        Data = data;
        Options = options;
        foreach (var station in data.Stations.Where(s => s.AgentKey is not null))
            AgentKeys[station.Id] = station.AgentKey!;
    }

    public ControlPlaneData Data { get; }
    public ControlPlaneOptions Options { get; }

    /// <summary>Signs the tickets; its public key is the one GetGatewayConfig hands the agents.</summary>
    public InMemoryRendezvousService Rendezvous { get; } = new();

    /// <summary>Signs the update manifests: a key of this stand-in, which no client trusts.</summary>
    public ECDsa UpdateKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public NatReflector? Reflector { get; set; }

    public ConcurrentDictionary<string, (Guid UserId, DateTimeOffset Expires)> AccessTokens { get; } = new();
    public ConcurrentDictionary<string, Guid> RefreshTokens { get; } = new();
    public ConcurrentDictionary<string, (Guid UserId, string Code)> TwoFactorSessions { get; } = new();
    public ConcurrentDictionary<string, (Guid UserId, string Fingerprint)> TrustedDevices { get; } = new();
    public ConcurrentDictionary<Guid, decimal> Balances { get; } = new();
    public ConcurrentDictionary<Guid, string> AgentKeys { get; } = new();
    public ConcurrentDictionary<Guid, AgentLink> Agents { get; } = new();
    public ConcurrentDictionary<Guid, SessionRecord> Sessions { get; } = new();
    public ConcurrentDictionary<string, Guid> SatelliteNonces { get; } = new();
    public ConcurrentDictionary<string, UserRecord> ChatUsers { get; } = new();

    /// <summary>Raised with the user's e-mail and the code whenever a sign-in code is sent.</summary>
    public event Action<string, string>? CodeSent;

    public UserRecord? FindUser(Guid id) => Data.Users.FirstOrDefault(u => u.Id == id);

    public StationRecord? FindStation(Guid id) => Data.Stations.FirstOrDefault(s => s.Id == id);

    public UserRecord? FindOwner(StationRecord station)
        => Data.Users.FirstOrDefault(u => string.Equals(u.Email, station.Owner, StringComparison.OrdinalIgnoreCase));

    public decimal BalanceOf(Guid userId) => Balances.GetValueOrDefault(userId);

    /// <summary>The user behind the request's bearer access token.</summary>
    public UserRecord? Authenticate(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : "";
        return AccessTokens.TryGetValue(token, out var entry) && entry.Expires > DateTimeOffset.UtcNow
            ? FindUser(entry.UserId)
            : null;
    }

    public bool IsAgentKey(HttpContext context)
        => Guid.TryParse(context.Request.Query[AgentHubPaths.StationIdQueryParam], out var stationId)
           && AgentKeys.TryGetValue(stationId, out var key)
           && CryptographicOperations.FixedTimeEquals(
               System.Text.Encoding.UTF8.GetBytes(key),
               System.Text.Encoding.UTF8.GetBytes(context.Request.Headers[AgentHubPaths.AgentKeyHeader].ToString()));

    /// <summary>Issues a fresh access/refresh token pair.</summary>
    public object IssueTokens(UserRecord user, string? trustedDeviceToken = null)
    {
        var access = NewToken();
        var refresh = NewToken();
        AccessTokens[access] = (user.Id, DateTimeOffset.UtcNow.AddSeconds(Options.AccessTokenSeconds));
        RefreshTokens[refresh] = user.Id;
        return new
        {
            accessToken = access,
            refreshToken = refresh,
            userId = user.Id,
            expiresInSeconds = Options.AccessTokenSeconds,
            trustedDeviceToken,
        };
    }

    /// <summary>Sends a new e-mail code for a pending sign-in (this stand-in writes it to its console).</summary>
    public object SendCode(string sessionToken, UserRecord user)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        TwoFactorSessions[sessionToken] = (user.Id, code);
        Console.WriteLine($"Sign-in code for {user.Email}: {code}");
        CodeSent?.Invoke(user.Email, code);
        return Challenge(sessionToken, user);
    }

    /// <summary>The pending sign-in as the client reads it: an e-mail code is the one method offered.</summary>
    public static object Challenge(string sessionToken, UserRecord user) => new
    {
        requiresTwoFactor = true,
        twoFactorSessionToken = sessionToken,
        twoFactorMethod = "email",
        twoFactorDestination = user.Email,
    };

    public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>Adds up the TX time of a session from the agent's TX state reports.</summary>
    public static void ApplyTxState(SessionRecord session, AgentTxStateMessage message)
    {
        lock (session)
        {
            if (message.Sequence <= session.LastTxSequence)
                return;
            session.LastTxSequence = message.Sequence;
            if (message.TxActive)
                session.TxSince ??= message.AgentTimestamp;
            else if (session.TxSince is { } since)
            {
                session.TxTime += message.AgentTimestamp - since;
                session.TxSince = null;
            }
        }
    }
}
