using System.Net;
using Shared.Ids;

namespace Shared.Contracts.Radio;

/// <summary>
/// Immutable identity snapshot for a FLEX radio discovered via UDP broadcast.
/// </summary>
/// <remarks>
/// Discovery packet format (space-separated key=value pairs), for example:
/// <code>
/// discovery_protocol_version=3.1.0.0
/// model=FLEX-6700
/// serial=1234-5678-6700-0001
/// version=3.1.15.16
/// ip=192.168.1.100
/// port=4992
/// nickname=My FLEX
/// wan_connected=1
/// licensed_clients=4
/// available_clients=4
/// available_panadapters=8
/// available_slices=8
/// </code>
/// </remarks>
public sealed record RadioIdentity
{
    /// <summary>
    /// Serial number in XXXX-XXXX-XXXX-XXXX format.
    /// </summary>
    public required RadioSerial Serial { get; init; }

    /// <summary>
    /// The FLEX radio model (e.g., FLEX-6600, FLEX-8600).
    /// </summary>
    public required RadioModel Model { get; init; }

    /// <summary>
    /// Firmware version from the discovery packet (e.g., "3.1.15.16").
    /// </summary>
    public required string FirmwareVersion { get; init; }

    /// <summary>
    /// Current IPv4 address of the radio on the local network.
    /// </summary>
    public required IPAddress IpAddress { get; init; }

    /// <summary>
    /// TCP command port for SmartSDR protocol (typically 4992).
    /// </summary>
    public required ushort CommandPort { get; init; }

    /// <summary>
    /// Amateur radio callsign of the license holder (from discovery packet).
    /// </summary>
    public string? Callsign { get; init; }

    /// <summary>
    /// User-assigned nickname for the radio.
    /// </summary>
    public string? Nickname { get; init; }

    /// <summary>
    /// Transceiver license string.
    /// </summary>
    public string? RadioLicenseId { get; init; }

    /// <summary>
    /// Maximum firmware version this radio's license permits.
    /// </summary>
    public string? MaxLicensedVersion { get; init; }

    /// <summary>
    /// Whether the radio reports <c>wan_connected=1</c> (or <c>true</c>) in discovery.
    /// </summary>
    public bool IsWanConnected { get; init; }

    /// <summary>
    /// Discovery protocol version reported by the radio (e.g., "3.1.0.0").
    /// </summary>
    public string? DiscoveryProtocolVersion { get; init; }

    /// <summary>
    /// MAC address of the front-panel controller, if reported.
    /// </summary>
    public string? FrontPanelMacAddress { get; init; }

    /// <summary>
    /// Radio operating status as reported in discovery (e.g., "Available", "In_Use").
    /// </summary>
    public string? Status { get; init; }

    /// <summary>
    /// Number of currently connected clients.
    /// </summary>
    public int ConnectedClients { get; init; }

    /// <summary>
    /// Total licensed client slots.
    /// </summary>
    public int LicensedClients { get; init; }

    /// <summary>
    /// Available (unused) client slots.
    /// </summary>
    public int AvailableClients { get; init; }

    /// <summary>
    /// Number of currently active DSP slices.
    /// </summary>
    public int ActiveSlices { get; init; }

    /// <summary>
    /// Maximum available DSP slices.
    /// </summary>
    public int AvailableSlices { get; init; }

    /// <summary>
    /// Maximum available panadapters.
    /// </summary>
    public int AvailablePanadapters { get; init; }

    /// <summary>
    /// Hardware capabilities for this model (computed from <see cref="Model"/>).
    /// </summary>
    public RadioCapabilities Capabilities => RadioCapabilities.ForModel(Model);

    /// <summary>
    /// Platform family (computed from <see cref="Model"/>).
    /// </summary>
    public RadioPlatform Platform => Model.Platform;

    /// <summary>
    /// True when this radio is a Maestro model (computed from <see cref="Model"/>).
    /// </summary>
    public bool IsMaestroModel => Model.IsMaestroModel;

    /// <summary>
    /// True if the radio has at least one client slot available.
    /// </summary>
    public bool HasAvailableSlots => AvailableClients > 0;

    /// <summary>
    /// True if this model supports RF TX.
    /// </summary>
    public bool CanTransmit => Capabilities.HasTransmitter;

    /// <summary>
    /// Human-readable display name: the nickname if set, otherwise callsign and model,
    /// otherwise model and serial.
    /// </summary>
    /// <remarks>
    /// Examples:
    /// - "My FLEX"                         — nickname set
    /// - "AB1CDE (FLEX-6600)"              — callsign + model, no nickname
    /// - "FLEX-6600 (1234-5678-6600-0001)" — model + serial, no callsign
    /// </remarks>
    public string DisplayName
    {
        // Order matters: nickname wins over callsign, and callsign over serial, each skipped when
        // null, empty or whitespace.
        get
        {
            if (!string.IsNullOrWhiteSpace(Nickname))
            {
                // The nickname is returned exactly as stored, including any surrounding spaces,
                // since the whitespace check does not trim it.
                return Nickname;
            }

            // A whitespace-only nickname falls through here rather than showing as a blank name.
            if (!string.IsNullOrWhiteSpace(Callsign))
            {
                // Formats using Model's string conversion, e.g. callsign AB1CDE and model
                // FLEX-6600 give "AB1CDE (FLEX-6600)".
                return $"{Callsign} ({Model})";
            }

            // Last resort, relying on the required Serial and Model, e.g. "FLEX-6600
            // (1234-5678-6600-0001)".
            return $"{Model} ({Serial})";
        }
    }

    /// <summary>
    /// String representation for logging and debugging.
    /// </summary>
    public override string ToString() => $"{Model} [{Serial}] @ {IpAddress}:{CommandPort} (fw: {FirmwareVersion})";
}
