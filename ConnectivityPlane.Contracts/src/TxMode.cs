namespace ConnectivityPlane.Contracts;

/// <summary>
/// Transmit modulation mode.
/// </summary>
public enum TxMode
{
    /// <summary>Morse code (CW).</summary>
    CW = 0,

    /// <summary>Single Sideband (SSB).</summary>
    SSB,

    /// <summary>Amplitude Modulation.</summary>
    AM,

    /// <summary>Frequency Modulation.</summary>
    FM,

    /// <summary>Digital mode (FT8, PSK31, JT65, etc.).</summary>
    Digital,

    /// <summary>Data mode (Packet radio 1200bps, etc.).</summary>
    Data
}
