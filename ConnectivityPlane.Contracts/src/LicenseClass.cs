namespace ConnectivityPlane.Contracts;

/// <summary>
/// Amateur radio license class issued by national telecommunications authority.
/// Determines permitted transmit frequencies and power levels.
/// </summary>
public enum LicenseClass
{
    /// <summary>
    /// None is zero, so an unset field reads as no license rather than Technician.
    /// </summary>
    None = 0,

    /// <summary>Technician license. Most restricted. 50-54 MHz, 144-148 MHz high-power; 420-450 MHz and above 1.2 GHz low-power.</summary>
    Technician,

    /// <summary>General license. 1.8-2 MHz small segments; wide access to HF bands 80m, 40m, 20m, 15m, 10m.</summary>
    General,

    /// <summary>Extra license. Full access to all amateur bands; most restricted standard license with verified knowledge and practical skills.</summary>
    Extra,

    /// <summary>International Amateur Radio Authorization. Permits operation on amateur frequencies outside U.S. and foreign jurisdictions.</summary>
    International = 10
}
