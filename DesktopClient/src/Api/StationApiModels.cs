using System;
using System.Text.Json.Serialization;

namespace DesktopClient.Api;

/// <summary>
/// Permissions granted to the signed-in bearer for a station session.
/// </summary>
internal sealed record SessionPermissionsResponse
{
    public required bool TxAllowed { get; init; }
    public required int MaxPowerWatts { get; init; }

    public string[]? AllowedBands { get; init; }

    public string[]? AllowedModes { get; init; }

    public int? MaxSessionDurationSeconds { get; init; }
}

/// <summary>
/// Wrapper around the current operator notice, if there is one.
/// </summary>
public sealed record PlatformNoticeResponse
{
    public PlatformNotice? Notice { get; init; }
}

/// <summary>
/// One operator notice: <c>Severity</c> is <c>maintenance</c> or <c>incident</c>, <c>TextEn</c> the
/// English message.
/// </summary>
public sealed record PlatformNotice
{
    public string? Severity { get; init; }
    public string? TextEn { get; init; }
    public DateTimeOffset? StartsAt { get; init; }
    public DateTimeOffset? EndsAt { get; init; }

    /// <summary>
    /// When true, the description states that new sessions cannot be started right now while a
    /// session already running continues.
    /// </summary>
    public bool BlocksNewSessions { get; init; }

    /// <summary>
    /// When true (and <see cref="BlocksNewSessions"/> is false), the description states that new
    /// sessions cannot be started during the notice's window.
    /// </summary>
    public bool WillBlockNewSessions { get; init; }

    /// <summary>
    /// The banner text for this notice: a severity label, the optional "(window)" range in
    /// <paramref name="zone"/>, the message, and (per the booleans above) a clause about new
    /// sessions. Returns <c>null</c> when <c>TextEn</c> is blank.
    /// </summary>
    public string? Describe(TimeZoneInfo zone)
    {
        // A blank message yields no banner even when a time window is set.
        if (string.IsNullOrWhiteSpace(TextEn)) return null;
        // The match is exact and case-sensitive, so a null, unknown or differently cased severity
        // falls back to "Notice".
        var label = Severity switch
        {
            "maintenance" => "Planned maintenance",
            "incident" => "Service incident",
            _ => "Notice",
        };
        // With neither bound set, the window is empty and the banner reads "label: message".
        string window = (StartsAt, EndsAt) switch
        {
            ({ } a, { } b) => $" ({Fmt(a)} to {Fmt(b)})",
            ({ } a, null) => $" (from {Fmt(a)})",
            (null, { } b) => $" (until {Fmt(b)})",
            _ => "",
        };
        // BlocksNewSessions wins: when both flags are true, only the "right now" clause appears.
        string blocking = BlocksNewSessions
            ? " New sessions cannot be started right now; a session already running continues."
            : WillBlockNewSessions
                ? " New sessions cannot be started during this window."
                : "";
        return $"{label}{window}: {TextEn.Trim()}{blocking}";

        // Times are shifted into the caller's zone and formatted with the invariant culture, so
        // month names stay English whatever the UI culture. For example, 12:00 UTC shown in a
        // UTC+2 zone reads "Mar 5, 14:00".
        string Fmt(DateTimeOffset at)
            => TimeZoneInfo.ConvertTime(at, zone).ToString("MMM d, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// A non-2xx API body. Both fields optional.
/// </summary>
internal sealed record ApiErrorResponse
{
    public string? Message { get; init; }
    public string? ReasonCode { get; init; }
}

/// <summary>
/// The signed-in operator's profile, balance and billing address.
/// </summary>
public sealed record UserProfile
{
    public required Guid UserId { get; init; }
    public required string Email { get; init; }
    public string? DisplayName { get; init; }
    public string? Callsign { get; init; }
    public required decimal Balance { get; init; }
    public string? BillingName { get; init; }
    public string? BillingAddressLine1 { get; init; }
    public string? BillingAddressLine2 { get; init; }
    public string? BillingCity { get; init; }
    public string? BillingState { get; init; }
    public string? BillingPostalCode { get; init; }
    public string? BillingCountry { get; init; }
    public string? StatementFrequency { get; init; }
    public DateTimeOffset CreatedAt { get; init; }

    public static UserProfile Empty { get; } = new()
    {
        UserId = Guid.Empty,
        Email = "",
        Balance = 0m,
    };

    public string DisplayEmail => Email;
    /// <summary>
    /// The currency symbol and separators follow the current culture.
    /// </summary>
    public string DisplayBalance => $"{Balance:C2}";

    /// <summary>
    /// Only the first address line decides whether an address exists. City, state, postal code or
    /// country may still be null and render as empty text around the fixed ", " and line breaks.
    /// </summary>
    public bool HasBillingAddress => !string.IsNullOrEmpty(BillingAddressLine1);

    public string FormattedBillingAddress => HasBillingAddress
        ? $"{BillingAddressLine1}\n{(!string.IsNullOrEmpty(BillingAddressLine2) ? BillingAddressLine2 + "\n" : "")}{BillingCity}, {BillingState} {BillingPostalCode}\n{BillingCountry}"
        : "No billing address on file";
}
