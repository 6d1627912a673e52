/*
 * Records that model station data from the Core discovery API. StationInfo holds identity,
 * capability flags, pricing and an optional guest seat, and nests a StationAvailability whose
 * Status string drives the derived booleans on StationInfo. The status checks are exact,
 * case-sensitive string matches, so any other status text counts as online but neither available
 * nor busy.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DesktopClient.Api;

/// <summary>Station info returned by the Core discovery API.</summary>
public sealed record StationInfo
{
    public required string StationId { get; init; }
    public required string Name { get; init; }
    public required string OwnerCallsign { get; init; }
    public required string Location { get; init; }
    public required string GridSquare { get; init; }
    public required string RadioModel { get; init; }
    public required string BandShorthand { get; init; }
    public required StationAvailability Availability { get; init; }
    public required StationPricing Pricing { get; init; }
    public required bool HasAmplifier { get; init; }
    public required bool HasRotator { get; init; }
    public required bool HasDigitalModes { get; init; }
    public required bool HasTransverter { get; init; }
    public required bool HasSatellite { get; init; }
    public bool IsRxOnly { get; init; }
    public int? NetworkQuality { get; init; }
    public string? LastTelemetryAt { get; init; }
    public GuestSeatInfo? GuestSeat { get; init; }

    // Derived properties for backward compatibility
    public bool IsOnline => Availability.Status != "Offline";
    public bool IsAvailable => Availability.Status == "Available";
    public bool IsBusy => Availability.Status == "In Use";
    /// <summary>
    /// A null or zero AvailableRxSlots gives false. For example, "In Use" with 2 RX slots gives
    /// true.
    /// </summary>
    public bool CanListenWhileBusy => IsBusy && Availability.AvailableRxSlots is > 0;
    /// <summary>
    /// "In Use" with AvailableRxSlots 0 is explicitly unavailable, while "In Use" with 1 free RX
    /// slot is not, because listening is still possible.
    /// </summary>
    public bool IsExplicitlyUnavailable =>
        Availability.Status is "Offline" or "Disabled" or "All slots in use" ||
        (IsBusy && !CanListenWhileBusy);
}

/// <summary>Guest-seat hint surfaced in the discovery detail endpoint.</summary>
public sealed record GuestSeatInfo
{
    public bool TxAllowed { get; init; }
    public string? OwnerCallsign { get; init; }
    public DateTimeOffset? PlanCurrentPeriodEnd { get; init; }
}

/// <summary>Current availability of a station: status, display hints, slots and schedule.</summary>
public sealed record StationAvailability
{
    public required string Status { get; init; }
    public required string DisplayText { get; init; }
    public required string DisplayColor { get; init; }
    public string? LeaseExpiresAt { get; init; }
    public int? EstimatedWaitMinutes { get; init; }
    public int? QueuePosition { get; init; }
    public string? NextMaintenanceAt { get; init; }
    public int? TotalSlots { get; init; }
    public int? OccupiedSlots { get; init; }
    /// <summary>
    /// This is the only slot count the derived properties read, through CanListenWhileBusy.
    /// </summary>
    public int? AvailableRxSlots { get; init; }
    public bool? IsTxSlotOccupied { get; init; }
    public StationScheduleSummaryDto? Schedule { get; init; }
}
