using System.Collections.Immutable;

namespace Shared.Contracts.Radio;

/// <summary>
/// Capability flags and feature limits for a FlexRadio transceiver.
/// Derived from the radio's <see cref="RadioModel"/>.
/// </summary>
public sealed record RadioCapabilities
{
    /// <summary>Maximum number of simultaneous slices (receiver+demodulator).</summary>
    public required int MaxSlices { get; init; }

    /// <summary>Maximum number of simultaneous panadapters.</summary>
    public required int MaxPanadapters { get; init; }

    /// <summary>Maximum concurrent TCP client connections.</summary>
    public required int MaxClients { get; init; }

    /// <summary>Number of DAX IQ channels available.</summary>
    public required int MaxDaxIqChannels { get; init; }

    /// <summary>Letter assignments available for slices (slice A, B, C, …).</summary>
    public required ImmutableArray<string> SliceLetters { get; init; }

    /// <summary>True when the radio has an onboard transmit path.</summary>
    public required bool HasTransmitter { get; init; }

    /// <summary>True when the hardware supports diversity reception.</summary>
    public required bool SupportsDiversity { get; init; }

    /// <summary>True when the radio has a factory 4-meter transvertor output.</summary>
    public required bool Has4Meters { get; init; }

    /// <summary>True when the radio has a factory 2-meter transvertor output.</summary>
    public required bool Has2Meters { get; init; }

    /// <summary>True when a transmitter loopback test output (Loop A) is present.</summary>
    public required bool HasLoopA { get; init; }

    /// <summary>True when a transmitter loopback test output (Loop B) is present.</summary>
    public required bool HasLoopB { get; init; }

    /// <summary>True when the unit ships with an OLED front-panel display.</summary>
    public required bool HasOledDisplay { get; init; }

    /// <summary>
    /// True when the unit has a backlit front-panel display.
    /// </summary>
    public required bool HasBacklitFrontPanel { get; init; }

    /// <summary>True when an oscillator type is user-selectable (TCXO/OCXO).</summary>
    public required bool HasOscillatorSelect { get; init; }

    /// <summary>True when the Overlord solid-state PA is factory-installed.</summary>
    public required bool HasOverlordPa { get; init; }

    /// <summary>True when a vacuum-tube PA (6HA5) is factory-installed.</summary>
    public required bool HasTxAmplifier { get; init; }

    /// <summary>
    /// True for units that support Rapid MModem enabling during transmit.
    /// FLEX-8000 series, ML/MLS/CL/CLS series, AU series and RT-2122 support this.
    /// </summary>
    public required bool SupportsRapidMModem { get; init; }

    /// <summary>
    /// Derives the standard capability set for a known FlexRadio <see cref="RadioModel"/>.
    /// Unknown models get a safe conservative set with no optional features enabled.
    /// </summary>
    public static RadioCapabilities ForModel(RadioModel model) => model.Name switch
    {
        // FLEX-6000 series (pre-2020 Signature series)
        "FLEX-6300" => new RadioCapabilities
        {
            MaxSlices = 2,
            MaxPanadapters = 2,
            MaxClients = 2,
            MaxDaxIqChannels = 2,
            SliceLetters = ImmutableArray.Create("A", "B"),
            HasTransmitter = true,
            SupportsDiversity = false,
            Has4Meters = false,
            Has2Meters = false,
            HasLoopA = false,
            HasLoopB = false,
            HasOledDisplay = false,
            HasBacklitFrontPanel = false,
            HasOscillatorSelect = false,
            HasOverlordPa = false,
            HasTxAmplifier = false,
            SupportsRapidMModem = false,
        },
        "FLEX-6400" or "FLEX-6400M" => new RadioCapabilities
        {
            MaxSlices = 2,
            MaxPanadapters = 2,
            MaxClients = 2,
            MaxDaxIqChannels = 2,
            SliceLetters = ImmutableArray.Create("A", "B"),
            HasTransmitter = true,
            SupportsDiversity = false,
            Has4Meters = false,
            Has2Meters = false,
            HasLoopA = false,
            HasLoopB = false,
            HasOledDisplay = false,
            HasBacklitFrontPanel = !model.IsMaestroModel,
            HasOscillatorSelect = true,
            HasOverlordPa = false,
            HasTxAmplifier = false,
            SupportsRapidMModem = false,
        },
        "FLEX-6500" => new RadioCapabilities
        {
            MaxSlices = 4,
            MaxPanadapters = 4,
            MaxClients = 2,
            MaxDaxIqChannels = 4,
            SliceLetters = ImmutableArray.Create("A", "B", "C", "D"),
            HasTransmitter = true,
            SupportsDiversity = false,
            Has4Meters = true,
            Has2Meters = false,
            HasLoopA = true,
            HasLoopB = false,
            HasOledDisplay = true,
            HasBacklitFrontPanel = false,
            HasOscillatorSelect = false,
            HasOverlordPa = false,
            HasTxAmplifier = false,
            SupportsRapidMModem = false,
        },
        "FLEX-6600" or "FLEX-6600M" => new RadioCapabilities
        {
            MaxSlices = 4,
            MaxPanadapters = 4,
            MaxClients = 2,
            MaxDaxIqChannels = 4,
            SliceLetters = ImmutableArray.Create("A", "B", "C", "D"),
            HasTransmitter = true,
            SupportsDiversity = true,
            Has4Meters = false,
            Has2Meters = false,
            HasLoopA = false,
            HasLoopB = false,
            HasOledDisplay = false,
            HasBacklitFrontPanel = !model.IsMaestroModel,
            HasOscillatorSelect = true,
            HasOverlordPa = false,
            HasTxAmplifier = false,
            SupportsRapidMModem = false,
        },
        "FLEX-6700" => new RadioCapabilities
        {
            MaxSlices = 8,
            MaxPanadapters = 8,
            MaxClients = 2,
            MaxDaxIqChannels = 4,
            SliceLetters = ImmutableArray.Create("A", "B", "C", "D", "E", "F", "G", "H"),
            HasTransmitter = true,
            SupportsDiversity = true,
            Has4Meters = true,
            Has2Meters = true,
            HasLoopA = true,
            HasLoopB = true,
            HasOledDisplay = true,
            HasBacklitFrontPanel = false,
            HasOscillatorSelect = false,
            HasOverlordPa = false,
            HasTxAmplifier = false,
            SupportsRapidMModem = false,
        },
        // FLEX-6000 Signature receiver-only
        "FLEX-6700R" => new RadioCapabilities
        {
            MaxSlices = 8,
            MaxPanadapters = 8,
            MaxClients = 2,
            MaxDaxIqChannels = 4,
            SliceLetters = ImmutableArray.Create("A", "B", "C", "D", "E", "F", "G", "H"),
            HasTransmitter = false,
            SupportsDiversity = true,
            Has4Meters = false,
            Has2Meters = false,
            HasLoopA = false,
            HasLoopB = false,
            HasOledDisplay = true,
            HasBacklitFrontPanel = false,
            HasOscillatorSelect = false,
            HasOverlordPa = false,
            HasTxAmplifier = false,
            SupportsRapidMModem = false,
        },
        // FLEX-8000 series
        "FLEX-8400" or "FLEX-8400M" => new RadioCapabilities
        {
            MaxSlices = 2,
            MaxPanadapters = 2,
            MaxClients = 2,
            MaxDaxIqChannels = 2,
            SliceLetters = ImmutableArray.Create("A", "B"),
            HasTransmitter = true,
            SupportsDiversity = false,
            Has4Meters = false,
            Has2Meters = false,
            HasLoopA = false,
            HasLoopB = false,
            HasOledDisplay = false,
            HasBacklitFrontPanel = !model.IsMaestroModel,
            HasOscillatorSelect = true,
            HasOverlordPa = false,
            HasTxAmplifier = false,
            SupportsRapidMModem = true,
        },
        "FLEX-8600" or "FLEX-8600M" => new RadioCapabilities
        {
            MaxSlices = 4,
            MaxPanadapters = 4,
            MaxClients = 2,
            MaxDaxIqChannels = 4,
            SliceLetters = ImmutableArray.Create("A", "B", "C", "D"),
            HasTransmitter = true,
            SupportsDiversity = true,
            Has4Meters = false,
            Has2Meters = false,
            HasLoopA = false,
            HasLoopB = false,
            HasOledDisplay = false,
            HasBacklitFrontPanel = !model.IsMaestroModel,
            HasOscillatorSelect = true,
            HasOverlordPa = false,
            HasTxAmplifier = false,
            SupportsRapidMModem = true,
        },
        // ML-9000 series (Maestro Limited)
        "ML-9600" or "ML-9600W" or "ML-9600X" => new RadioCapabilities
        {
            MaxSlices = 4,
            MaxPanadapters = 4,
            MaxClients = 2,
            MaxDaxIqChannels = 4,
            SliceLetters = ImmutableArray.Create("A", "B", "C", "D"),
            HasTransmitter = true,
            SupportsDiversity = true,
            Has4Meters = false,
            Has2Meters = false,
            HasLoopA = false,
            HasLoopB = false,
            HasOledDisplay = false,
            HasBacklitFrontPanel = true,
            HasOscillatorSelect = true,
            HasOverlordPa = false,
            HasTxAmplifier = false,
            SupportsRapidMModem = true,
        },
        "MLS-9601" or "CLS-9301" => new RadioCapabilities
        {
            MaxSlices = 4,
            MaxPanadapters = 4,
            MaxClients = 2,
            MaxDaxIqChannels = 4,
            SliceLetters = ImmutableArray.Create("A", "B", "C", "D"),
            HasTransmitter = true,
            SupportsDiversity = true,
            Has4Meters = false,
            Has2Meters = false,
            HasLoopA = false,
            HasLoopB = false,
            HasOledDisplay = false,
            HasBacklitFrontPanel = true,
            HasOscillatorSelect = true,
            HasOverlordPa = false,
            HasTxAmplifier = true,
            SupportsRapidMModem = true,
        },
        "CL-9300" => new RadioCapabilities
        {
            MaxSlices = 4,
            MaxPanadapters = 4,
            MaxClients = 2,
            MaxDaxIqChannels = 4,
            SliceLetters = ImmutableArray.Create("A", "B", "C", "D"),
            HasTransmitter = true,
            SupportsDiversity = true,
            Has4Meters = false,
            Has2Meters = false,
            HasLoopA = false,
            HasLoopB = false,
            HasOledDisplay = false,
            HasBacklitFrontPanel = true,
            HasOscillatorSelect = true,
            HasOverlordPa = false,
            HasTxAmplifier = false,
            SupportsRapidMModem = true,
        },
        // AU series — Overlord PA (solid-state, no vacuum tube)
        "AU-510M" or "AU-510" => new RadioCapabilities
        {
            MaxSlices = 2,
            MaxPanadapters = 2,
            MaxClients = 2,
            MaxDaxIqChannels = 2,
            SliceLetters = ImmutableArray.Create("A", "B"),
            HasTransmitter = true,
            SupportsDiversity = false,
            Has4Meters = false,
            Has2Meters = false,
            HasLoopA = false,
            HasLoopB = false,
            HasOledDisplay = false,
            HasBacklitFrontPanel = !model.IsMaestroModel,
            HasOscillatorSelect = true,
            HasOverlordPa = true,
            HasTxAmplifier = false,
            SupportsRapidMModem = true,
        },
        "AU-520M" or "AU-520" => new RadioCapabilities
        {
            MaxSlices = 4,
            MaxPanadapters = 4,
            MaxClients = 2,
            MaxDaxIqChannels = 4,
            SliceLetters = ImmutableArray.Create("A", "B", "C", "D"),
            HasTransmitter = true,
            SupportsDiversity = true,
            Has4Meters = false,
            Has2Meters = false,
            HasLoopA = false,
            HasLoopB = false,
            HasOledDisplay = false,
            HasBacklitFrontPanel = !model.IsMaestroModel,
            HasOscillatorSelect = true,
            HasOverlordPa = true,
            HasTxAmplifier = false,
            SupportsRapidMModem = true,
        },
        // RT-2122
        "RT-2122" => new RadioCapabilities
        {
            MaxSlices = 2,
            MaxPanadapters = 2,
            MaxClients = 2,
            MaxDaxIqChannels = 2,
            SliceLetters = ImmutableArray.Create("A", "B"),
            HasTransmitter = true,
            SupportsDiversity = false,
            Has4Meters = false,
            Has2Meters = false,
            HasLoopA = false,
            HasLoopB = false,
            HasOledDisplay = false,
            HasBacklitFrontPanel = false,
            HasOscillatorSelect = false,
            HasOverlordPa = false,
            HasTxAmplifier = false,
            SupportsRapidMModem = true,
        },
        // Unknown model — safe conservative set; nothing guaranteed beyond receiver basics
        _ => Default,
    };

    /// <summary>
    /// Conservative capability set used when the model is unknown.
    /// No optional hardware features are assumed available.
    /// </summary>
    private static RadioCapabilities Default => new()
    {
        MaxSlices = 2,
        MaxPanadapters = 2,
        MaxClients = 2,
        MaxDaxIqChannels = 2,
        SliceLetters = ImmutableArray.Create("A", "B"),
        HasTransmitter = false,
        SupportsDiversity = false,
        Has4Meters = false,
        Has2Meters = false,
        HasLoopA = false,
        HasLoopB = false,
        HasOledDisplay = false,
        HasBacklitFrontPanel = false,
        HasOscillatorSelect = false,
        HasOverlordPa = false,
        HasTxAmplifier = false,
        SupportsRapidMModem = false,
    };
}
