namespace Shared.Contracts.TxLease;

using System.Diagnostics.CodeAnalysis;
using Shared.Ids;

/// <summary>
/// A leased "you may TX within these parameters" capability, derived from
/// the session's license cap and reservation state.
///
/// <para>
/// The runtime validates presented TxLease tokens at the gateway before
/// forwarding TX-bearing frames. The token is an opaque bearer value; a
/// lease is usable only while it is active and not expired.
/// </para>
/// </summary>
public sealed record TxLease
{
    public required TxLeaseId Id { get; init; }
    public required SessionId SessionId { get; init; }

    public required TxLeaseState State { get; init; }

    public required TxConstraints Constraints { get; init; }

    public required DateTimeOffset IssuedAt { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public DateTimeOffset? RevokedAt { get; init; }
    public string? RevocationReason { get; init; }

    /// <summary>Opaque bearer token presented to the runtime to authorize TX.</summary>
    public required string Token { get; init; }

    /// <summary>
    /// Expiry is inclusive: at exactly ExpiresAt the lease already counts as expired, so a lease
    /// issued at 12:00 for 5 minutes stops working at 12:05:00, not after it.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now >= ExpiresAt;
    /// <summary>
    /// A revoked or otherwise non-Active lease is invalid even before ExpiresAt; both checks must
    /// pass.
    /// </summary>
    public bool IsValid(DateTimeOffset now) => State == TxLeaseState.Active && !IsExpired(now);
}

/// <summary>
/// TX-side constraints bundled with a lease. The runtime + gateway use
/// these to gate per-frame TX commands without round-tripping to the
/// license service on every key press.
/// </summary>
public sealed record TxConstraints
{
    /// <summary>
    /// An empty list means no band restriction, not that every band is forbidden.
    /// </summary>
    public required IReadOnlyList<string> AllowedBands { get; init; }     // e.g., ["160m","60m","15m"] or [] for any
    public required IReadOnlyList<string> AllowedModes { get; init; }     // e.g., ["SSB","FT8"] or []
    public required int MaxPowerWatts { get; init; }
    public required TimeSpan MaxContinuousTxDuration { get; init; }       // typically 5min unless license says otherwise

    /// <summary>
    /// Builds a new instance on every read, so callers never share one mutable default.
    /// </summary>
    public static TxConstraints Default => new()
    {
        AllowedBands = Array.Empty<string>(),
        AllowedModes = Array.Empty<string>(),
        MaxPowerWatts = 100,  // FLEX max typically 100W
        MaxContinuousTxDuration = TimeSpan.FromMinutes(5),
    };
}
