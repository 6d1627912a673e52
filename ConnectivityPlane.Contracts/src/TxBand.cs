namespace ConnectivityPlane.Contracts;

/// <summary>
/// Common amateur radio transmit frequency bands.
/// Bands are contiguous frequency ranges licensed for amateur use.
/// </summary>
public enum TxBand
{
    /// <summary>160 meter band: 1,810 – 2,000 kHz</summary>
    Band160m,

    /// <summary>80 meter band: 3,500 – 4,000 kHz</summary>
    Band80m,

    /// <summary>60 meter band: 5,330 – 5,405.5 kHz</summary>
    Band60m,

    /// <summary>40 meter band: 7,000 – 7,300 kHz</summary>
    Band40m,

    /// <summary>30 meter band: 10,100 – 10,150 kHz</summary>
    Band30m,

    /// <summary>20 meter band: 14,000 – 14,350 kHz</summary>
    Band20m,

    /// <summary>17 meter band: 18,068 – 18,168 kHz</summary>
    Band17m,

    /// <summary>15 meter band: 21,000 – 21,450 kHz</summary>
    Band15m,

    /// <summary>12 meter band: 24,890 – 24,990 kHz</summary>
    Band12m,

    /// <summary>10 meter band: 28,000 – 29,700 kHz</summary>
    Band10m,

    /// <summary>6 meter band: 50,000 – 54,000 kHz</summary>
    Band6m,

    /// <summary>2 meter band: 144,000 – 148,000 kHz. Most popular VHF band.</summary>
    Band2m,

    /// <summary>70 centimeter band: 420,000 – 450,000 kHz. UHF band for high-bandwidth operations.</summary>
    Band70cm
}
