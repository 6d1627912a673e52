namespace ConnectivityPlane.Contracts;

/// <summary>
/// Configuration for FlexRadio TX streaming.
/// </summary>
public sealed class FlexTxConfig
{
    /// <summary>Allowed DAXTX ports (sorted list for validation).
    /// When null and UseDynamicPorts is true, ports are discovered via FlexLib DAXMicAudioStreamAddedEvent.</summary>
    public HashSet<int>? AllowedPorts { get; init; }

    /// <summary>Enable dynamic port discovery via VITA-49 ClassId validation.
    /// When true, proxy discovers DAXTX port range instead of using fixed DaxTxPortStart.
    /// FlexRadio assigns ports dynamically.</summary>
    public bool UseDynamicPorts { get; init; } = true;

    /// <summary>Start of port range to monitor for DAX TX (DAXTX).
    /// Used for dynamic discovery or port range filtering.</summary>
    public int PortRangeStart { get; init; } = DefaultDaxTxPortStart;

    /// <summary>End of port range to monitor for DAX TX (DAXTX).
    /// FlexRadio discovers DAXTX streams in this range.</summary>
    public int PortRangeEnd { get; init; } = DefaultDaxTxPortEnd;

    /// <summary>Ports per session expected (DAX TX uses 1-2 ports per stream).</summary>
    public int PortsPerSession { get; init; } = 2;

    /// <summary>Maximum datagram size (FlexRadio MTU).</summary>
    public int MaxDatagramSize { get; init; } = 1472;

    /// <summary>Maximum packets per second per session.</summary>
    public int RateLimitPps { get; init; } = 500;

    /// <summary>Maximum consecutive violations before suspension.</summary>
    public int MaxViolationsBeforeSuspend { get; init; } = 3;

    /// <summary>Require RX channels to be active before allowing TX.</summary>
    public bool RequireRxActive { get; init; } = true;

    /// <summary>Default configuration.
    /// Uses FlexRadio dynamic port discovery (DAXTX port range).</summary>
    public static FlexTxConfig Default { get; } = new();

    /// <summary>Default DAX TX port range per FlexLib/FLEX 8.1.0 (5001-5200).</summary>
    public const int DefaultDaxTxPortStart = 5001;

    /// <summary>Default DAX TX port range per FlexLib/FLEX 8.1.0 (5001-5200).</summary>
    public const int DefaultDaxTxPortEnd = 5200;
}

/// <summary>
/// TX gating policy enforcement.
/// </summary>
public sealed class TxGatingPolicy
{
    private FlexTxConfig _config;
    private readonly TokenBucketRateLimiter _rateLimiter;
    private TxAuthorization? _authorization;
    private readonly System.Threading.Lock _lock;

    public TxGatingPolicy(FlexTxConfig config)
    {
        _config = config;
        _rateLimiter = new TokenBucketRateLimiter(_config.RateLimitPps);
        _lock = new System.Threading.Lock();
    }

    /// <summary>Current TX authorization (null if not authorized).</summary>
    public TxAuthorization? Authorization
    {
        // Returns the live object, not a copy; callers reading its mutable State or ViolationCount
        // outside the lock may race with RecordViolation.
        get { using (_lock.EnterScope()) return _authorization; }
    }

    /// <summary>Is TX currently authorized?</summary>
    public bool IsTxAuthorized
    {
        // Null authorization is reported as not authorized rather than throwing.
        get { using (_lock.EnterScope()) return _authorization?.IsValid ?? false; }
    }

    /// <summary>Set TX authorization for session.</summary>
    public void SetAuthorization(TxAuthorization auth)
    {
        // Replaces the reference only; the previous authorization keeps its own state and
        // violation count.
        using (_lock.EnterScope())
            _authorization = auth;
    }

    /// <summary>Revoke TX authorization.</summary>
    public void RevokeAuthorization()
    {
        // Revoke mutates the current object in place and is a no-op when nothing is set; a later
        // SetAuthorization replaces the revoked one.
        using (_lock.EnterScope())
        {
            if (_authorization is not null)
            {
                _authorization.State = TxAuthorizationState.Revoked;
                _authorization.StateChangedAt = DateTimeOffset.UtcNow;
            }
        }
    }

    /// <summary>Validate incoming TX datagram.</summary>
    public TxValidationResult ValidatePacket(
        UdpDatagramEnvelope envelope,
        bool sessionLeaseActive,
        bool rxChannelsActive,
        bool billingAllowsTx,
        TxBand? band = null,
        TxMode? mode = null,
        int? powerWatts = null)
    {
        // Check lease first
        if (!sessionLeaseActive)
        {
            // Session-level gates (lease, RX, billing) run before any authorization lookup, so
            // their codes take precedence and never count as violations.
            return TxValidationResult.Invalid(6313, "Session lease not active");
        }

        // Check RX channels
        if (_config.RequireRxActive && !rxChannelsActive)
        {
            return TxValidationResult.Invalid(6448, "RX channels not active");
        }

        // Check billing
        if (!billingAllowsTx)
        {
            return TxValidationResult.Invalid(6445, "Billing state does not allow TX");
        }

        // Check authorization exists and is valid
        TxAuthorization? auth;
        // The reference is read once under the lock; the rest of the checks use this local copy
        // even if SetAuthorization swaps it meanwhile.
        using (_lock.EnterScope())
            auth = _authorization;

        if (auth == null)
        {
            return TxValidationResult.Invalid(6440, "No TX authorization");
        }

        if (auth.State != TxAuthorizationState.Granted)
        {
            // Unknown states fall back to 6440, the same code as having no authorization. Code
            // 6447 is shared with the oversize-payload rejection below.
            return auth.State switch
            {
                TxAuthorizationState.Expired => TxValidationResult.Invalid(6441, "TX authorization expired"),
                TxAuthorizationState.Revoked => TxValidationResult.Invalid(6446, "TX authorization revoked"),
                TxAuthorizationState.Suspended => TxValidationResult.Invalid(6447, "TX authorization suspended due to violations"),
                _ => TxValidationResult.Invalid(6440, $"Authorization state: {auth.State}")
            };
        }

        var now = DateTimeOffset.UtcNow;
        // Repeats the time window of IsValid, because State stays Granted after ValidUntil passes
        // and nothing here sets it to Expired.
        if (now < auth.ValidFrom || now > auth.ValidUntil)
        {
            return TxValidationResult.Invalid(6441, $"Authorization valid from {auth.ValidFrom} to {auth.ValidUntil}");
        }

        // Check port range (dynamic discovery or static fallback)
        bool allowsPort;
        if (!_config.UseDynamicPorts)
        {
            // In static mode, a null port set rejects every datagram.
            allowsPort = _config.AllowedPorts?.Contains((int)envelope.DestinationPort) ?? false;
        }
        else
        {
            // Dynamic mode accepts any port in the inclusive range, 5001 to 5200 by default,
            // regardless of AllowedPorts.
            allowsPort = envelope.DestinationPort >= _config.PortRangeStart
                      && envelope.DestinationPort <= _config.PortRangeEnd;
        }
        if (!allowsPort)
        {
            return TxValidationResult.Invalid(6449, $"Port {envelope.DestinationPort} not allowed for TX");
        }

        // Check datagram size
        if (envelope.Payload.Length > _config.MaxDatagramSize)
        {
            // Payloads equal to MaxDatagramSize (1472 by default) pass; only larger ones are
            // refused.
            return TxValidationResult.Invalid(6447, $"Payload {envelope.Payload.Length} exceeds max {_config.MaxDatagramSize}");
        }

        // Check band if provided
        if (band.HasValue && !auth.IsBandAllowed(band.Value))
        {
            // Band, mode and power failures each add a violation, unlike the session, port and
            // size checks above; only the first failing one is recorded per packet.
            RecordViolation(auth);
            return TxValidationResult.Invalid(6443, $"Band {band.Value} not authorized");
        }

        // Check mode if provided
        if (mode.HasValue && !auth.IsModeAllowed(mode.Value))
        {
            RecordViolation(auth);
            return TxValidationResult.Invalid(6444, $"Mode {mode.Value} not authorized");
        }

        // Check power if provided
        if (powerWatts.HasValue && !auth.IsPowerAllowed(powerWatts.Value))
        {
            RecordViolation(auth);
            return TxValidationResult.Invalid(6442, $"Power {powerWatts.Value}W exceeds max {auth.MaxPowerWatts}W");
        }

        // Check rate limit
        if (!_rateLimiter.TryAcquire())
        {
            // The rate limit runs last, so rejected packets never spend a token; only packets that
            // pass every other check are counted against RateLimitPps.
            return TxValidationResult.Invalid(6332, "TX rate limit exceeded");
        }

        return TxValidationResult.Valid();
    }

    /// <summary>Record a violation (exceeding limits).</summary>
    private void RecordViolation(TxAuthorization auth)
    {
        // Locked so the increment and the threshold check act as one step when packets are
        // validated concurrently.
        using (_lock.EnterScope())
        {
            auth.ViolationCount++;
            // With the default of 3, the third violation suspends. The count is never reset here,
            // so later packets with a now-Suspended state get 6447 before band or mode are
            // checked.
            if (auth.ViolationCount >= _config.MaxViolationsBeforeSuspend)
            {
                auth.State = TxAuthorizationState.Suspended;
                auth.StateChangedAt = DateTimeOffset.UtcNow;
            }
        }
    }
}
