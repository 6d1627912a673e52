/*
 * Bit flags for gateway features, combined with bitwise OR.
 */
using System;

namespace ConnectivityPlane.Contracts;

[Flags]
public enum GatewayCapabilities
{
    None = 0,
    Control = 1 << 0,      // bit 0
    AudioTx = 1 << 1,      // bit 1
    AudioRx = 1 << 2,      // bit 2
    Waterfall = 1 << 3,    // bit 3
    Metering = 1 << 4,     // bit 4
    DigitalModes = 1 << 5, // bit 5
    /// <summary>
    /// Standard sets bits 0 to 4 (value 31) and leaves DigitalModes out.
    /// </summary>
    Standard = Control | AudioTx | AudioRx | Waterfall | Metering
}
