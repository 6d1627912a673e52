namespace StationAgent.Core.Gateway;

using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel.Crypto;

/// <summary>Configuration for the local LAN gateway host.</summary>
public sealed record AgentGatewayOptions
{
    /// <summary>Cloud ticket signing public key to verify tickets with (from AgentGatewayConfig).</summary>
    public required string CloudTicketPublicKeyBase64 { get; init; }

    /// <summary>UDP port to listen on.</summary>
    public required int UdpListenPort { get; init; }

    public required NoiseKeyPair NoiseKeyPair { get; init; }

    public required string RadioSerial { get; init; }
    public required string RadioIpAddress { get; init; }
    /// <summary>
    /// Used when the station does not configure a model.
    /// </summary>
    public string RadioModel { get; init; } = "FLEX";

    /// <summary>UDP port the radio is told to stream VITA-49 to, on all interfaces.</summary>
    public int VitaPort { get; init; } = FlexRuntimeConfig.DefaultVitaPort;
}
