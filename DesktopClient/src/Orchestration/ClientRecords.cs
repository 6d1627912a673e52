/*
 * Immutable records with init-only properties describe a local radio, an active session and the
 * tunnel's state; required members must be set in the object initializer or the code does not
 * compile.
 */
using System.Net.Sockets;
using DesktopClient.Api;
using Microsoft.Extensions.Options;

namespace DesktopClient.Orchestration;

public sealed record LocalRadioInfo
{
    public required string SerialNumber { get; init; }
    public required string Model { get; init; }
    public string? Nickname { get; init; }
    public string? FirmwareVersion { get; init; }
    public string Status { get; init; } = "Available";
    /// <summary>
    /// Defaults to 2 when not set, while ActiveClients defaults to 0; these records do not check
    /// one value against the other.
    /// </summary>
    public int MaxClients { get; init; } = 2;
    public int ActiveClients { get; init; }
}

public sealed record SessionInfo
{
    public required Guid SessionId { get; init; }
    public required Guid StationId { get; init; }
    public required string StationName { get; init; }
    public required SessionPermissions Permissions { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public required string GatewayEndpoint { get; init; }
    public required bool HasSatellite { get; init; }

    /// <summary>Session mode; defaults to "TxRx".</summary>
    public string SessionMode { get; init; } = "TxRx";
}

public sealed record TunnelStatus
{
    public required bool IsConnected { get; init; }
    public required bool DiscoveryActive { get; init; }
    public required bool RuntimeActive { get; init; }
    public required bool TcpActive { get; init; }
    /// <summary>
    /// Both this and Uptime stay null unless supplied, unlike the four required flags above.
    /// </summary>
    public string? GatewayEndpoint { get; init; }
    public TimeSpan? Uptime { get; init; }
}
