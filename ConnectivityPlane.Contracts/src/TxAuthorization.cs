namespace ConnectivityPlane.Contracts;

/// <summary>
/// TX authorization per license class.
/// </summary>
public sealed class TxAuthorization
{
    /// <summary>Session being authorized for TX.</summary>
    public Guid SessionId { get; init; }

    /// <summary>Unique authorization ID.</summary>
    public Guid AuthorizationId { get; init; } = Guid.CreateVersion7();

    /// <summary>Callsign of authorized operator.</summary>
    public string Callsign { get; init; } = string.Empty;

    /// <summary>License class for this authorization.</summary>
    public LicenseClass LicenseClass { get; init; }

    /// <summary>ITU region of the operator.</summary>
    public ItuRegion Region { get; init; } = ItuRegion.Region2;

    /// <summary>Maximum allowed power in watts.</summary>
    public int MaxPowerWatts { get; init; } = 100;

    /// <summary>Allowed bands for TX.</summary>
    public HashSet<TxBand> AllowedBands { get; init; } = [];

    /// <summary>Allowed modes for TX.</summary>
    public HashSet<TxMode> AllowedModes { get; init; } = [];

    /// <summary>Validity period - start.</summary>
    public DateTimeOffset ValidFrom { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Validity period - end.</summary>
    public DateTimeOffset ValidUntil { get; init; } = DateTimeOffset.UtcNow.AddHours(8);

    /// <summary>Is this authorization revocable?</summary>
    public bool Revocable { get; init; } = true;

    /// <summary>Authorization state.</summary>
    public TxAuthorizationState State { get; set; } = TxAuthorizationState.Granted;

    /// <summary>Timestamp when state changed.</summary>
    public DateTimeOffset StateChangedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Violation count (exceeding limits).</summary>
    public int ViolationCount { get; set; }

    /// <summary>Is this authorization valid now?</summary>
    public bool IsValid
    {
        get
        {
            // One clock reading is used for both bounds so the two comparisons cannot straddle a
            // tick.
            var now = DateTimeOffset.UtcNow;
            // Both ends are inclusive. Only the Granted state counts, so Revoked, Suspended and
            // Expired are invalid even inside the window.
            return State == TxAuthorizationState.Granted &&
                now >= ValidFrom &&
                now <= ValidUntil;
        }
    }

    /// <summary>Check if a specific band is allowed.</summary>
    public bool IsBandAllowed(TxBand band) => AllowedBands.Contains(band);

    /// <summary>Check if a specific mode is allowed.</summary>
    public bool IsModeAllowed(TxMode mode) => AllowedModes.Contains(mode);

    /// <summary>Check if power level is allowed.</summary>
    public bool IsPowerAllowed(int watts) => watts <= MaxPowerWatts;

    /// <summary>Create default authorization for Extra class (1500W).</summary>
    public static TxAuthorization DefaultExtra(Guid sessionId, string callsign) => new()
    {
        SessionId = sessionId,
        Callsign = callsign,
        LicenseClass = LicenseClass.Extra,
        MaxPowerWatts = 1500,
        AllowedBands =
        [
            TxBand.Band160m, TxBand.Band80m, TxBand.Band60m, TxBand.Band40m,
            TxBand.Band30m, TxBand.Band20m, TxBand.Band17m, TxBand.Band15m,
            TxBand.Band12m, TxBand.Band10m, TxBand.Band6m
        ],
        AllowedModes =
        [
            TxMode.CW, TxMode.SSB, TxMode.AM, TxMode.FM, TxMode.Digital, TxMode.Data
        ],
        State = TxAuthorizationState.Granted
    };
}

/// <summary>
/// TX authorization request/response.
/// </summary>
public sealed class TxAuthorizationResult
{
    /// <summary>Authorization granted.</summary>
    public bool Granted { get; init; }

    /// <summary>The authorization (if granted).</summary>
    public TxAuthorization? Authorization { get; init; }

    /// <summary>Reason code if denied.</summary>
    public int ReasonCode { get; init; }

    /// <summary>User message for UI.</summary>
    public string UserMessage { get; init; } = string.Empty;

    /// <summary>Technical details.</summary>
    public string? TechnicalDetail { get; init; }

    /// <summary>Create success result.</summary>
    public static TxAuthorizationResult Success(TxAuthorization auth) => new()
    {
        Granted = true,
        Authorization = auth,
        UserMessage = "TX authorization granted"
    };

    /// <summary>Create denial result.</summary>
    public static TxAuthorizationResult Denied(int reasonCode, string userMessage, string? technicalDetail = null) => new()
    {
        Granted = false,
        ReasonCode = reasonCode,
        UserMessage = userMessage,
        TechnicalDetail = technicalDetail
    };
}
