namespace ConnectivityPlane.Contracts;

/// <summary>
/// ITU (International Telecommunication Union) region used for frequency allocation.
/// Determines permissible frequencies and power limits.
/// </summary>
public enum ItuRegion
{
    /// <summary>ITU Region 1: Europe, Africa, Middle East</summary>
    Region1 = 1,

    /// <summary>ITU Region 2: Americas</summary>
    Region2 = 2,

    /// <summary>ITU Region 3: Asia, Oceania</summary>
    Region3 = 3
}
