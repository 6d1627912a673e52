/*
 * Pairs one listed station with the caller's open session on it, and turns both into the read-only
 * text and flags a card binds to. Most members pass station fields through. The session alone
 * decides HasActiveSession and the button label.
 */
using DesktopClient.Api;

namespace DesktopClient.ViewModels;

/// <summary>
/// One station card in the browser: the station as the server lists it, with the signed-in
/// user's own open session on it, if any.
/// </summary>
public sealed class StationDisplayItem
{
    public StationDisplayItem(StationInfo station, UserActiveSession? activeSession)
    {
        Station = station;
        ActiveSession = activeSession;
    }

    public StationInfo Station { get; }
    public UserActiveSession? ActiveSession { get; }

    public string RadioModel => Station.RadioModel;
    public string Name => Station.Name;
    public string OwnerName => Station.OwnerCallsign;
    public string Location => Station.Location;
    public string StatusText => Station.Availability.DisplayText;
    /// <summary>
    /// Null when the station reports no network quality, so the card has no latency text; a quality
    /// q reads "Quality q".
    /// </summary>
    public string? LatencyText => Station.NetworkQuality is { } quality ? $"Quality {quality}" : null;
    public bool IsOnline => Station.IsOnline;
    public bool SupportsRx => Station.IsAvailable || Station.CanListenWhileBusy;
    public bool HasAmplifier => Station.HasAmplifier;
    public bool HasRotator => Station.HasRotator;
    public bool HasDigitalModes => Station.HasDigitalModes;
    public bool HasSatellite => Station.HasSatellite;
    public bool HasActiveSession => ActiveSession is not null;
    public bool IsGuestSeat => Station.GuestSeat is not null;
    /// <summary>
    /// False both for a seat that allows TX and for a station with no guest seat at all.
    /// </summary>
    public bool IsGuestReceiveOnly => Station.GuestSeat is { TxAllowed: false };
    public string ConnectButtonText => HasActiveSession ? "Rejoin" : "Connect";

    /// <summary>
    /// A guest seat overrides the station's prices. Otherwise rates print with two decimals: RX 0.1
    /// and TX 0.25 in EUR give "RX 0.10 / TX 0.25 EUR per minute", with the decimal separator taken
    /// from the current culture.
    /// </summary>
    public string PricingText => IsGuestSeat
        ? "Guest seat (free)"
        : Station.Pricing.IsFree
            ? "Free"
            : $"RX {Station.Pricing.RxRatePerMinute:0.00} / TX {Station.Pricing.TxRatePerMinute:0.00} {Station.Pricing.Currency} per minute";
}
