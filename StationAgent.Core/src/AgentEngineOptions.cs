using System.Net.Http.Json;
using System.Text.Json;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Tunnel;
using ConnectivityPlane.Tunnel.Crypto;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace StationAgent.Core;

/// <summary>
/// Fixed configuration for one station agent. Identity and the agent key never change at
/// runtime; <see cref="HeartbeatInterval"/> is the default cadence.
/// </summary>
public sealed record AgentEngineOptions
{
    public required string ControlPlaneUrl { get; init; }
    public required Guid StationId { get; init; }
    public required string AgentKey { get; init; }
    public required string DataDir { get; init; }
    /// <summary>
    /// The default cadence applies when configuration sets nothing.
    /// </summary>
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>What this agent reports itself as. Defaults to the assembly version so it
    /// can never drift from the build.</summary>
    public string AgentVersion { get; init; }
        = typeof(StationAgentEngine).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    /// <summary>
    /// The radio this agent fronts.
    ///
    /// All three are optional and independent. The gateway needs the first two; a radio
    /// that never completed discovery has neither, and the model alone still gets reported
    /// so the portal can say *which* radio is offline rather than just "one of".
    /// </summary>
    public string? RadioSerial { get; init; }
    /// <summary>
    /// Serial and address that are empty or whitespace-only count as absent, which turns
    /// GatewayEnabled off.
    /// </summary>
    public string? RadioIpAddress { get; init; }
    /// <summary>
    /// Defaults to "FLEX" so a model is reported even before discovery. An explicit null overrides
    /// this default.
    /// </summary>
    public string? RadioModel { get; init; } = "FLEX";

    /// <summary>Where the UPnP router search is sent ("host:port"); null keeps the SSDP multicast group.</summary>
    public string? UpnpSearchEndpoint { get; init; }

    /// <summary>UDP port the radio is told to stream VITA-49 to; the radio's own 4991 by default.</summary>
    public int VitaPort { get; init; } = FlexRuntimeConfig.DefaultVitaPort;

    /// <summary>Nothing to proxy towards without a serial *and* an address.</summary>
    public bool GatewayEnabled =>
        !string.IsNullOrWhiteSpace(RadioSerial) && !string.IsNullOrWhiteSpace(RadioIpAddress);
}
