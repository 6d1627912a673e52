/*
 * Turns one parsed discovery announcement into a RadioIdentity, or null when the serial or model
 * is unusable. ToIdentity reads RawProperties through the small private helpers below, filling the
 * missing optional fields with defaults. SourceAddress is used only as the IP fallback.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Shared.Ids;

namespace Shared.Contracts.Radio;

/// <summary>
/// Raw discovery announcement from a FLEX radio.
/// </summary>
public sealed record RadioDiscoveryInfo
{
    /// <summary>
    /// When the discovery announcement was received.
    /// </summary>
    public required DateTimeOffset ReceivedAt { get; init; }

    /// <summary>
    /// Source IP address of the broadcast packet (used when the properties carry no valid ip=).
    /// </summary>
    public required IPAddress SourceAddress { get; init; }

    /// <summary>
    /// Raw key-value properties from the discovery payload.
    /// </summary>
    public required IReadOnlyDictionary<string, string> RawProperties { get; init; }

    /// <summary>
    /// Attempts to convert discovery info to a RadioIdentity.
    /// </summary>
    public RadioIdentity? ToIdentity()
    {
        // 1. Mandatory fields
        if (!TryGetValue("serial", out var serialStr) ||
            !RadioSerial.TryParse(serialStr, out var serial))
        {
            // A missing or unparseable serial rejects the whole announcement.
            return null;
        }

        // Any model string is accepted here; only its absence rejects the announcement.
        if (!TryGetValue("model", out var modelStr))
        {
            return null;
        }

        // 2. Optional/Defaulted fields
        if (!TryGetValue("version", out var version))
        {
            // Only a missing key defaults; a present but empty version is kept as is.
            version = "0.0.0";
        }

        if (!TryGetValue("ip", out var ipStr) ||
            !IPAddress.TryParse(ipStr, out var ip))
        {
            // Falls back to the packet's sender when ip= is absent or unparseable.
            ip = SourceAddress;
        }

        if (!TryGetValue("port", out var portStr) ||
            !ushort.TryParse(portStr, out var port))
        {
            // Also used when the value is out of ushort range, e.g. "70000".
            port = 4992;
        }

        // Counts are derived by subtraction, e.g. licensed_clients=4 and available_clients=3 give
        // ConnectedClients 1. Missing keys read as 0, so available_clients=2 with no
        // licensed_clients gives -2.
        return new RadioIdentity
        {
            Serial = serial,
            Model = RadioModel.FromName(modelStr),
            FirmwareVersion = version,
            IpAddress = ip,
            CommandPort = port,
            Callsign = GetValueOrNull("callsign"),
            Nickname = GetValueOrNull("nickname"),
            RadioLicenseId = GetValueOrNull("radio_license_id"),
            MaxLicensedVersion = GetValueOrNull("max_licensed_version"),
            IsWanConnected = GetBoolValue("wan_connected"),
            DiscoveryProtocolVersion = GetValueOrNull("discovery_protocol_version"),
            FrontPanelMacAddress = GetValueOrNull("fpc_mac"),
            Status = GetValueOrNull("status"),
            ConnectedClients = GetIntValue("licensed_clients") - GetIntValue("available_clients"),
            LicensedClients = GetIntValue("licensed_clients"),
            AvailableClients = GetIntValue("available_clients"),
            ActiveSlices = GetIntValue("max_slices") - GetIntValue("available_slices"),
            AvailableSlices = GetIntValue("available_slices"),
            AvailablePanadapters = GetIntValue("available_panadapters")
        };
    }

    /// <summary>
    /// The null-forgiving out value is read only after a true result.
    /// </summary>
    private bool TryGetValue(string key, out string value) => RawProperties.TryGetValue(key, out value!);

    private string? GetValueOrNull(string key) => RawProperties.TryGetValue(key, out var val) ? val : null;

    /// <summary>
    /// Missing or non-numeric values become 0.
    /// </summary>
    private int GetIntValue(string key) => RawProperties.TryGetValue(key, out var val) && int.TryParse(val, out var i) ? i : 0;

    /// <summary>
    /// Only "1" or "true" in any letter case counts as true; anything else, or no key, gives false.
    /// </summary>
    private bool GetBoolValue(string key) => RawProperties.TryGetValue(key, out var val) && (val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase));
}
