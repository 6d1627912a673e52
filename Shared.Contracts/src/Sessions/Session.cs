namespace Shared.Contracts.Sessions;

using System.Diagnostics.CodeAnalysis;
using Shared.Ids;

/// <summary>
/// A bounded reservation of a radio for a user — the unit of scheduling.
///
/// <para>
/// A session progresses through <see cref="SessionState"/> as the
/// runtime piggyback comes up, the radio is reserved, and the user
/// interacts. All state transitions go through the orchestrator; clients
/// read but never write.
/// </para>
/// </summary>
public sealed record Session
{
    public required SessionId Id { get; init; }
    public required UserId UserId { get; init; }
    /// <summary>The station this session is anchored to.</summary>
    public Guid StationId { get; init; }
    public required RadioSerial RadioSerial { get; init; }

    public required SessionState State { get; init; }

    /// <summary>
    /// CreatedAt is always set; ReadyAt, ActiveAt and EndedAt stay null until the session reaches
    /// that stage.
    /// </summary>
    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ReadyAt { get; init; }
    /// <summary>When the session transitioned to Active (first usable reservation).</summary>
    public DateTimeOffset? ActiveAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }

    /// <summary>
    /// Where the orchestrator actually reached the runtime for this
    /// session (e.g., "http://localhost:5420"); null on Requested and
    /// Starting. Surfaces diagnostic info to clients.
    /// </summary>
    public string? RuntimeEndpoint { get; init; }

    /// <summary>The TxLease id currently authorizing TX, if any.
    /// The TxLease itself travels separately;
    /// this field is the lookup key.</summary>
    public TxLeaseId? ActiveTxLeaseId { get; init; }

    // ---- metering fields (rate snapshotted at session creation) ----

    /// <summary>Accumulated receive seconds for this session.</summary>
    public int RxSeconds { get; init; }

    /// <summary>Accumulated transmit seconds for this session.</summary>
    public int TxSeconds { get; init; }

    /// <summary>Rate per rx-minute snapshotted when the session was created.</summary>
    public decimal RxRateAtStart { get; init; }

    /// <summary>Rate per tx-minute snapshotted when the session was created.</summary>
    public decimal TxRateAtStart { get; init; }

    /// <summary>ISO 4217 currency code for the snapshotted rates (default "USD").</summary>
    public string CurrencyAtStart { get; init; } = "USD";

    // ---- QRO fields ----

    public bool IsQroMode { get; init; }

    /// <summary>
    /// TX rate per minute snapshotted from the ThetisQroPlan when the
    /// session was created.
    /// </summary>
    public decimal QroTxRateAtStart { get; init; }

    /// <summary>
    /// Maximum allowed PA power in watts for this session. Copied from
    /// <c>ThetisQroPlan.MaxPowerWatts</c> (default 100 W) at session creation.
    /// </summary>
    public int MaxPowerWatts { get; init; } = 100;

    /// <summary>
    /// Whether the user opted to use the external amplifier for
    /// &gt;100 W operation. Mirrors <c>ThetisQroPlan.UseAmplifier</c>.
    /// </summary>
    public bool UseAmplifier { get; init; }

    /// <summary>
    /// Whether the session uses a Tuner Genius (TGXL). False when no TG
    /// capability is selected. Mirrors <c>ThetisQroPlan.HasTunerGenius</c>.
    /// </summary>
    public bool HasTunerGenius { get; init; }

    /// <summary>
    /// Whether the session uses a Satellite rig. Mirrors
    /// <c>ThetisQroPlan.HasSatellite</c>.
    /// </summary>
    public bool HasSatellite { get; init; }

    /// <summary>
    /// Remote VHF/UHF Only: disables M/F (500 kHz) support. When true,
    /// the minimum valid frequency for this session is 50 MHz. Mirrors
    /// <c>ThetisQroPlan.VhfUhfOnly</c>.
    /// </summary>
    public bool VhfUhfOnly { get; init; }

    /// <summary>
    /// Session mode: TxRx (full duplex, default) or RxOnly.
    /// Set at RequestAsync; determines pool admission behaviour before the
    /// second physical radio arrives.
    /// </summary>
    public SessionMode SessionMode { get; init; } = SessionMode.TxRx;

    /// <summary>
    /// 1-indexed slot number on a stereo station. Null for mono
    /// (single-radio) sessions. Backfilled by migration 0021 for all
    /// existing sessions. For stereo, always 1 or 2, matching the
    /// radio that this session is anchored to at start.
    /// </summary>
    public int? SlotNumber { get; init; }

    /// <summary>
    /// DAX client channel or IQ stream id assigned to this session,
    /// e.g., 1 or 2 for a stereo station (which DAX audio pair the
    /// session should route audio through). Null for mono sessions
    /// (PowerSDR uses its default channel selection) and for sessions
    /// started before migration 0021. Distinct from <see cref="SlotNumber"/>,
    /// which is the radio's position in the station config; currently these
    /// land the same.
    /// </summary>
    public int? DaxChannel { get; init; }
}
