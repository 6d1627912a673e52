namespace DesktopClient.Api;

/// <summary>
/// Server-returned next scheduled activation for a station. The client uses this to render
/// the "Active until &lt;date&gt; / next active from &lt;date&gt;" calendar on the dashboard's station card.
/// </summary>
public sealed record StationScheduleSummaryDto
{
    /// <summary>When the currently-active schedule ends (UTC); null if not currently active.</summary>
    public DateTimeOffset? ActiveUntil { get; init; }
    /// <summary>Human-readable label of the matching schedule (e.g. "Morning", "Lunch"); null if none.</summary>
    public string? ActiveLabel { get; init; }
    /// <summary>When the next schedule becomes active (UTC); null if none known.</summary>
    public DateTimeOffset? NextStartsAt { get; init; }
    /// <summary>When that next schedule ends (UTC); null if none known.</summary>
    public DateTimeOffset? NextEndsAt { get; init; }
    /// <summary>Human-readable label of the next schedule; null if none.</summary>
    public string? NextLabel { get; init; }
}

/// <summary>
/// Per-station price. RX is the listen leg, TX is the transmit leg; <see cref="QroTxRatePerMinute"/>
/// is the TX rate during a QRO block. <see cref="PricePerHour"/> is the rate expressed in one-hour
/// terms, and <see cref="MinimumChargeMinutes"/> is the minimum charge.
/// </summary>
public sealed record StationPricing
{
    /// <summary>
    /// System.Text.Json rejects a payload that lacks any required member here, whereas the two
    /// optional rates below simply read as zero when absent.
    /// </summary>
    public required decimal RxRatePerMinute { get; init; }
    public required decimal TxRatePerMinute { get; init; }
    /// <summary>RX-only session rate.</summary>
    public decimal RxOnlyRatePerMinute { get; init; }
    /// <summary>TX rate during a scheduled QRO block.</summary>
    public decimal QroTxRatePerMinute { get; init; }
    public required decimal PricePerHour { get; init; }
    public required string Currency { get; init; } // ISO 4217 (e.g. "EUR").
    public required int MinimumChargeMinutes { get; init; }
    public required bool IsFree { get; init; }
}

/// <summary>
/// The signed-in user's currently-open session on a station, used to render the
/// "you're in control" card with Stop button, elapsed timer, and running cost.
/// </summary>
public sealed record UserActiveSession
{
    /// <summary>
    /// System.Text.Json rejects a payload missing any of these required members.
    /// </summary>
    public required Guid SessionId { get; init; }
    public required Guid StationId { get; init; }
    public required string State { get; init; } // "Pending" / "Active" / "Ending".
    public required DateTimeOffset StartedAt { get; init; }
    /// <summary>
    /// Both counters read as zero when the server omits them, so zero doesn't prove that nothing
    /// has accrued.
    /// </summary>
    public int RxSeconds { get; init; }  // listen seconds accrued so far
    public int TxSeconds { get; init; }  // transmit seconds accrued so far
    /// <summary>
    /// Recomputed from the local clock on every read, so it keeps growing between server updates;
    /// it goes negative if the local clock lags the server's StartedAt.
    /// </summary>
    public TimeSpan Duration => DateTimeOffset.UtcNow - StartedAt;
}

public sealed record StartSessionRequest
{
    public required Guid StationId { get; init; }
    /// <summary>
    /// Defaults to true, so a request that leaves this unset asks for transmit access as well as
    /// listening.
    /// </summary>
    public bool RequestTx { get; init; } = true;

    /// <summary>
    /// "Rx" to session for listen-only billing, anything else (including
    /// null or "Duplex") to session for duplex.
    /// </summary>
    public string? SessionMode { get; init; }
}

public sealed record StopSessionRequest
{
    public required Guid SessionId { get; init; }
}

internal sealed record LoginResponse
{
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
    public required Guid UserId { get; init; }
    public required long ExpiresInSeconds { get; init; }
    public string? TrustedDeviceToken { get; init; }
}
