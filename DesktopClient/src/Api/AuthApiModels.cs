/*
 * Records that hold the client's view of authentication and session-start API replies.
 * TwoFactorLoginResponse carries a login reply and turns its two-factor fields into a
 * TwoFactorChallenge through ToChallenge. TwoFactorSendErrorResponse can nest another login
 * response as Challenge. SessionStartResponse holds gateway connection data, permissions and
 * optional ICE candidates and credentials for NAT traversal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DesktopClient.Api;

/// <summary>
/// Response DTO for login endpoint.
/// </summary>
internal sealed record TwoFactorLoginResponse
{
    public bool RequiresTwoFactor { get; init; }
    public string? TwoFactorSessionToken { get; init; }
    public string? TwoFactorMethod { get; init; }
    public string? TwoFactorDestination { get; init; }
    public List<TwoFactorAlternativeResponse>? TwoFactorAlternatives { get; init; }
    public string? TwoFactorNotice { get; init; }

    /// <summary>
    /// A blank method falls back to "email", and a null alternatives list is treated as empty.
    /// Alternatives with a blank Method are dropped, so every TwoFactorAlternative produced has a
    /// non-blank method; for example, alternatives [sms, blank] give one entry.
    /// </summary>
    public TwoFactorChallenge ToChallenge() => new()
    {
        Method = string.IsNullOrWhiteSpace(TwoFactorMethod) ? "email" : TwoFactorMethod!,
        Destination = TwoFactorDestination,
        Alternatives = (TwoFactorAlternatives ?? new List<TwoFactorAlternativeResponse>())
            .Where(alternative => !string.IsNullOrWhiteSpace(alternative.Method))
            .Select(alternative => new TwoFactorAlternative(alternative.Method!, alternative.Destination))
            .ToList(),
        Notice = TwoFactorNotice
    };
}

internal sealed record TwoFactorAlternativeResponse
{
    public string? Method { get; init; }
    public string? Destination { get; init; }
}

internal sealed record TwoFactorSendErrorResponse
{
    public string? Message { get; init; }
    public bool SessionEnded { get; init; }
    /// <summary>
    /// Being a TwoFactorLoginResponse, this nested value can be converted with ToChallenge just
    /// like a login reply.
    /// </summary>
    public TwoFactorLoginResponse? Challenge { get; init; }
}

/// <summary>
/// Response DTO for session start endpoint.
/// </summary>
internal sealed record SessionStartResponse
{
    public required Guid SessionId { get; init; }
    public required string GatewayEndpoint { get; init; }
    public required string TicketBase64 { get; init; }
    public required string GatewayPublicKeyBase64 { get; init; }
    public required SessionPermissionsResponse Permissions { get; init; }
    /// <summary>
    /// Both ICE members are nullable, so callers must handle a session start that carries neither
    /// candidates nor credentials.
    /// </summary>
    public IceCandidateResponse[]? IceCandidates { get; init; }
    public IceCredentialsResponse? IceCredentials { get; init; }
    public bool HasSatellite { get; init; }
    public string? SessionMode { get; init; }
}

/// <summary>
/// ICE candidate for NAT traversal.
/// </summary>
internal sealed record IceCandidateResponse
{
    public required string Type { get; init; }
    public required string Transport { get; init; }
    public required string Address { get; init; }
    /// <summary>
    /// Stored as ushort, so only ports 0 to 65535 can be represented.
    /// </summary>
    public required ushort Port { get; init; }
    public required int Priority { get; init; }
    public string? RelatedAddress { get; init; }
    public ushort? RelatedPort { get; init; }
    public string? TlsHostname { get; init; }
    public string? GatewayPublicKeyBase64 { get; init; }
}

internal sealed record IceCredentialsResponse
{
    public required string UsernameFragment { get; init; }
    public required string Password { get; init; }
}
