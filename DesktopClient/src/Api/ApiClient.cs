/*
 * Defines the records that login and session-start calls return: each holds a Success flag plus
 * either the payload fields or an ErrorMessage, and static factories fill every required property.
 * LoginResult has a third outcome, a paused two-factor state, where Success is false,
 * RequiresTwoFactor is true and no error message is set. SessionStartResult pairs each failure
 * with a numeric ReasonCode that callers can inspect beside the message.
 */
using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Api;

public sealed record LoginResult
{
    public required bool Success { get; init; }
    /// <summary>
    /// These nullable properties are still required, so every initializer must assign them, even to
    /// null; that is why each factory lists them explicitly.
    /// </summary>
    public required string? AccessToken { get; init; }
    public required string? RefreshToken { get; init; }
    public required Guid? UserId { get; init; }
    public required string? ErrorMessage { get; init; }
    /// <summary>
    /// Not required, so the Failed and TwoFactorRequired factories leave it null.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// When true, the login was paused for 2FA verification.
    /// TwoFactorSessionToken and Challenge are populated.
    /// </summary>
    public bool RequiresTwoFactor { get; init; }
    public string? TwoFactorSessionToken { get; init; }
    public TwoFactorChallenge? TwoFactorChallenge { get; init; }

    /// <summary>
    /// Trusted device token to store for future logins.
    /// </summary>
    public string? TrustedDeviceToken { get; set; }

    public static LoginResult Succeeded(string accessToken, string refreshToken,
        Guid userId, DateTimeOffset expiresAt) => new()
    {
        Success = true,
        AccessToken = accessToken,
        RefreshToken = refreshToken,
        UserId = userId,
        ExpiresAt = expiresAt,
        ErrorMessage = null
    };

    /// <summary>
    /// Login paused — the session token is needed to complete the
    /// second-factor verification.
    /// </summary>
    public static LoginResult TwoFactorRequired(string sessionToken,
        TwoFactorChallenge? challenge = null) => new()
    {
        Success = false,
        RequiresTwoFactor = true,
        TwoFactorSessionToken = sessionToken,
        TwoFactorChallenge = challenge ?? new TwoFactorChallenge(),
        AccessToken = null,
        RefreshToken = null,
        UserId = null,
        ErrorMessage = null
    };

    /// <summary>
    /// A failure leaves RequiresTwoFactor false and sets ErrorMessage, so a caller must check
    /// RequiresTwoFactor before treating Success == false as an error.
    /// </summary>
    public static LoginResult Failed(string errorMessage) => new()
    {
        Success = false,
        AccessToken = null,
        RefreshToken = null,
        UserId = null,
        ErrorMessage = errorMessage
    };
}

public sealed record SessionStartResult
{
    public required bool Success { get; init; }
    public required Guid? SessionId { get; init; }
    public required string? GatewayEndpoint { get; init; }
    /// <summary>
    /// Record equality compares these byte arrays by reference, so two results with equal bytes in
    /// separate arrays are not equal.
    /// </summary>
    public required byte[]? Ticket { get; init; }
    public required byte[]? GatewayPublicKey { get; init; }
    public required SessionPermissions? Permissions { get; init; }
    public required string? ErrorMessage { get; init; }
    /// <summary>
    /// Succeeded always sets this to 0; Failed stores whatever code the caller passes.
    /// </summary>
    public required int ReasonCode { get; init; }

    /// <summary>ICE candidates from the gateway, if ICE was negotiated.</summary>
    public ImmutableArray<IceCandidateDto>? IceCandidates { get; init; }

    /// <summary>ICE credentials from the gateway, if ICE was negotiated.</summary>
    public IceCredentialsDto? IceCredentials { get; init; }

    /// <summary>Whether a satellite gateway is available for relay ICE.</summary>
    public bool HasSatellite { get; init; }

    /// <summary>Session mode; null when not given.</summary>
    public string? SessionMode { get; init; }

    /// <summary>
    /// The ICE arguments are optional; a session started without them gets null IceCandidates and
    /// IceCredentials and HasSatellite false.
    /// </summary>
    public static SessionStartResult Succeeded(
        Guid sessionId, string gatewayEndpoint,
        byte[] ticket, byte[] gatewayPublicKey,
        SessionPermissions permissions,
        ImmutableArray<IceCandidateDto>? iceCandidates = null,
        IceCredentialsDto? iceCredentials = null,
        bool hasSatellite = false,
        string? sessionMode = null) => new()
    {
        Success = true,
        SessionId = sessionId,
        GatewayEndpoint = gatewayEndpoint,
        Ticket = ticket,
        GatewayPublicKey = gatewayPublicKey,
        Permissions = permissions,
        IceCandidates = iceCandidates,
        IceCredentials = iceCredentials,
        HasSatellite = hasSatellite,
        SessionMode = sessionMode,
        ErrorMessage = null,
        ReasonCode = 0
    };

    /// <summary>
    /// Clears every payload field, so only ErrorMessage and ReasonCode carry information on
    /// failure.
    /// </summary>
    public static SessionStartResult Failed(string errorMessage, int reasonCode) => new()
    {
        Success = false,
        SessionId = null,
        GatewayEndpoint = null,
        Ticket = null,
        GatewayPublicKey = null,
        Permissions = null,
        IceCandidates = null,
        IceCredentials = null,
        HasSatellite = false,
        SessionMode = null,
        ErrorMessage = errorMessage,
        ReasonCode = reasonCode
    };
}
